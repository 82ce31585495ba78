using System;
using System.Xml;


namespace TALVETEC
{
namespace xmlreport_wrapper
{
	/// <summary>
	/// Wraps one report element of the list and reads its ID and location attributes. A missing
	/// attribute raises NullReferenceException.
	/// </summary>
	internal class ReportInfo
	{
		public ReportInfo (ReportInfo report)
		{
			this.m_pINode = report.m_pINode;
		}
		public ReportInfo (XmlNode pINode)
		{
			this.m_pINode = pINode;
		}
		
		/// <summary>
		///  C помощью этой функции можно получить ID отчета.
		/// </summary>
		/// <returns> Возвращает ID отчета. </returns>
		public string GetName ()
		{
			return this.m_pINode.Attributes.GetNamedItem("ID").Value;
		}
		
		/// <summary>
		///  C помощью этой функции можно получить положение файла с описанием отчета.
		/// </summary>
		/// <returns> Возвращает положение файла с описанием отчета. </returns>
		public string GetLocation ()
		{
			return this.m_pINode.Attributes.GetNamedItem("location").Value;
		}
		
		/// <param name="nameTemplate"> Введите идентификатор шаблона, данные которого хотите получить. </param>
		public void GetTemplate (ref Template template, string nameTemplate)
		{
			XmlNode pNameData = null;
			foreach (XmlNode node in this.m_pINode.SelectNodes("template"))
			{
				XmlAttribute id = node.Attributes["ID"];
				// A missing template ID is compared as an empty string. If no element matches, an
				// exception is thrown rather than returning null.
				if (id != null && id.Value == (nameTemplate ?? ""))
				{
					pNameData = node;
					break;
				}
			}
			if (pNameData == null)
				throw new System.Exception("Error receiving template");
			template = new Template(pNameData);
		}
	
		private XmlNode m_pINode;
	}
	
	
	internal class ReportsList
	{
		/// <summary>
		///  Конструктор ReportsList, в качестве параметра требуется файл, который содержит
		///  описание отчетов. Если xml файла не существует, то будет возбужден exception.
		/// </summary>
		public ReportsList (string xmlFile)
		{
			this.m_XMLDoc = new XmlDocument();
			// A null resolver stops the loader from fetching external DTDs or entities named in
			// the file.
			this.m_XMLDoc.XmlResolver = null;
			this.m_XMLDoc.Load(xmlFile);
		}
		
		/// <summary>
		///  Эта функция возвращает строку подключения.
		/// </summary>
		/// <returns> Если тег initstring найден, то возвращается строка подключения, иначе
		///           пустая строка.</returns>
		public string GetProviderInitstring ()
		{
			XmlNode nInitstring;
			nInitstring = this.m_XMLDoc.SelectSingleNode("/reports/provider/initstring");
			if (nInitstring != null)
			{
				return nInitstring.InnerText;
			}
			// A missing initstring element gives an empty string instead of null, so the caller
			// always gets a string.
			return "";
		}
		
		/// <summary>
		///  Получить описание отчета. 
		/// </summary>
		/// <param name="nameReport"> Укажите идентификатор отчета, информацию по которому необходимо получить. </param>
		public void GetReportInfo (ref ReportInfo reportInfo, string nameReport)
		{
			XmlNode pINode = null;
			foreach (XmlNode node in this.m_XMLDoc.SelectNodes("/reports/report"))
			{
				XmlAttribute id = node.Attributes["ID"];
				// The first report with a matching ID is used. A null name only matches an empty
				// ID.
				if (id != null && id.Value == (nameReport ?? ""))
				{
					pINode = node;
					break;
				}
			}
			if (pINode == null)
				throw new System.Exception("Error receiving report");
			reportInfo = new ReportInfo(pINode);
		}
		
		private readonly XmlDocument m_XMLDoc;
	}


}
}
