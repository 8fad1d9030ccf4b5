/*
 * Reads an XML file once, in the constructor, and copies the text of elements named Assembly,
 * Module, StrongName, Version, Culture and FilePath into the public fields. Any failure while
 * reading is caught and its message is stored in lastErrorMsg, and fields already filled keep
 * their values.
 */
using System;
using System.Xml;

namespace NetCache
{
	public class AssemblyXML
	{
		public string Assembly = "";

		public string Culture = "";

		public string filePath = "";

		public string lastErrorMsg = "";

		public string lastTag = "";

		public string Module = "";

		public string StrongName = "";

		public string Version = "";

		private System.Xml.XmlTextReader rdr;
		
		public AssemblyXML(string fileXML)
		{
			this.rdr = new System.Xml.XmlTextReader(fileXML);
			// DTD declarations in the file are skipped rather than processed.
			this.rdr.DtdProcessing = DtdProcessing.Ignore;
			try
			{
				while (this.rdr.Read())
				{
					switch (this.rdr.NodeType)
					{
						case XmlNodeType.Element:
						{
							// This holds the most recent start tag, so text is credited to it even
							// after its end tag. Names match case-sensitively, and a repeated tag
							// overwrites the earlier value.
							this.lastTag = this.rdr.Name;
							break;
						}
						case XmlNodeType.Text:
						{
							if (this.lastTag == "Assembly")
							{
								this.Assembly = this.rdr.Value;
							}
							if (this.lastTag == "Module")
							{
								this.Module = this.rdr.Value;
							}
							if (this.lastTag == "StrongName")
							{
								this.StrongName = this.rdr.Value;
							}
							if (this.lastTag == "Version")
							{
								this.Version = this.rdr.Value;
							}
							if (this.lastTag == "Culture")
							{
								this.Culture = this.rdr.Value;
							}
							if (this.lastTag == "FilePath")
							{
								this.filePath = this.rdr.Value;
							}
							break;
						}
					}
				}
				if (this.rdr == null)
				{
					return;
				}
				this.rdr.Close();
			}
			catch (System.Exception ex)
			{
				// The reader is closed; only the inner message, the outer one or a fallback with the
				// path is kept.
				this.rdr.Close();
				System.Exception inner = ex.InnerException;
				if (inner != null && inner.Message.Length > 0)
				{
					this.lastErrorMsg = inner.Message;
				}
				else if (ex.Message.Length > 0)
				{
					this.lastErrorMsg = ex.Message;
				}
				else
				{
					this.lastErrorMsg = string.Concat("XmlTextReader Failed ", fileXML);
				}
			}
		}
	}
}
