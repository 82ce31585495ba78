/*
 * Gives read access to nodes of a loaded report XML: tables with their name and SQL attributes,
 * field lists and templates. Each wrapper keeps a reference to a node of the shared XmlDocument,
 * not a copy. Copy constructors therefore share nodes, and setters change the document in memory.
 */
using System;
using System.Xml;


namespace TALVETEC
{
namespace xmlreport_wrapper
{
	internal class FieldsList
	{
		public FieldsList (FieldsList fieldslist)
		{
			m_pINodeList = fieldslist.m_pINodeList;
			m_NAME_ATTR = fieldslist.m_NAME_ATTR;
		}
		
		public FieldsList (XmlNodeList pINodeList, System.String NAME_ATTR)
		{
			m_pINodeList = pINodeList;
			m_NAME_ATTR = NAME_ATTR;
		}

		/// <summary>
		/// Прочитать значение fields по индексу iItem.
		/// </summary>
		public string GetValue (int iItem)
		{
			// XmlNodeList.Item returns null past the end of the list, so an index out of range
			// fails here. GetAttribute returns "" in that case.
			return m_pINodeList.Item(iItem).InnerText;
		}

		/// <summary>
		/// Прочитать атрибут field по индексу iItem.
		/// </summary>
		public string GetAttribute (int iItem)
		{
			XmlAttribute attribute;
			XmlNode pINode = m_pINodeList.Item(iItem);
			if (pINode == null)
			{
				return "";
			}
			// The attribute name comes from the constructor; GetFieldsList passes "label".
			attribute = pINode.Attributes[m_NAME_ATTR];
			if (attribute == null)
			{
				return "";
			}
			return attribute.Value;
		}

		/// <summary>
		/// Вернуть размер списка.
		/// </summary>
		public int GetLength ()
		{
			return m_pINodeList.Count;
		}

		
		private XmlNodeList m_pINodeList;
		private string m_NAME_ATTR;
	}
	
	internal class Table
	{
		public Table (Table table)
		{
			m_pINode = table.m_pINode;
		}
		public Table (XmlNode pINode)
		{
			m_pINode = pINode;
		}
		
		public string Name ()
		{
			return m_pINode.Attributes["name"].Value;
		}
		
		public void SQL (string sql)
		{
			// Changes only the in-memory document; nothing here writes it back to the file.
			m_pINode.Attributes["SQL"].Value = sql;
		}
		
		public string SQL ()
		{
			return m_pINode.Attributes["SQL"].Value;
		}
		
		public void GetFieldsList (ref FieldsList fieldsList)
		{
			// Only element children are fields: comments and text are skipped.
			fieldsList = new FieldsList(m_pINode.SelectNodes("*"), "label");
		}
		
		private XmlNode m_pINode;
	}
	
	internal class Report : IDisposable
	{
		public Report (string filexml)
		{
			// With a null resolver, external DTDs and entities are not fetched while the file
			// loads.
			this.m_XMLDoc.XmlResolver = null;
			this.m_XMLDoc.Load(filexml);
			// Matches "table" elements at any depth. GetTable by index and GetCountTables count
			// these, while lookup by name searches only /report/table.
			this.m_pINodeTableList = this.m_XMLDoc.GetElementsByTagName("table");
		}
		
		
		public void GetTable (ref Table table, int iTable)
		{
			table = new Table(this.m_pINodeTableList.Item(iTable));
		}
		
		public void GetTable (ref Table table, string nameTable)
		{
			XmlNode pNameTable = null;
			foreach (XmlNode node in this.m_XMLDoc.SelectNodes("/report/table"))
			{
				XmlAttribute name = node.Attributes["name"];
				// A null name is compared as "", and the first table with a matching name
				// attribute wins.
				if (name != null && name.Value == (nameTable ?? ""))
				{
					pNameTable = node;
					break;
				}
			}
			if (pNameTable == null)
				throw new System.Exception("Error receiving table");
			table = new Table(pNameTable);
		}
		
		public int GetCountTables ()
		{
			return this.m_pINodeTableList.Count;
		}
		public void Dispose()
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}
		
		protected virtual void Dispose(bool disposing)
		{
		}
		
		private readonly System.Xml.XmlDocument m_XMLDoc = new System.Xml.XmlDocument();
		private XmlNodeList m_pINodeTableList;
	}

	
	internal class Template
	{
		public Template (Template tmpl)
		{
			this.m_pINode = tmpl.m_pINode;
		}
		
		public Template (System.Xml.XmlNode pINode)
		{
			m_pINode = pINode;
		}
		
		public string GetName ()
		{
			return this.m_pINode.Attributes.GetNamedItem("ID").Value;
		}
		
		/// <summary>
		/// Generate compares this value with "Excel"; the attribute must exist.
		/// </summary>
		public string GetTemplateType ()
		{
			return m_pINode.Attributes.GetNamedItem("type").Value;
		}
		
		public string GetLocation ()
		{
			return m_pINode.Attributes.GetNamedItem("location").Value;
		}
		
		private XmlNode m_pINode;
	}
}
}
