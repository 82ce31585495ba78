/*
 * Holds a pair of strings, a value and an attribute, which callers set through the constructors or
 * setters and read back through Value and Attribute; the copy constructor copies both.
 */
using System;


namespace TALVETEC
{
namespace xmlreport_wrapper
{
	internal class Field
	{
		public Field (string value, string attr)
		{
			m_value = value;
			m_attr = attr;
		}
		public Field (Field field)
		{
			this.m_value = field.m_value;
			this.m_attr = field.m_attr;
		}
		public Field ()
		{
			
		}
		
		
		public void SetValue (string val)
		{
			this.m_value = val;
		}
		
		public void SetAttribute (string attr)
		{
			this.m_attr = attr;
		}
		
		public string Value ()
		{
			return this.m_value;
		}
		
		public string Attribute ()
		{
			return this.m_attr;
		}
		
		private string m_value;
		
		private string m_attr;
	}
}
}
