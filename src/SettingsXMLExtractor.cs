/*
 * Reads settings XML files into a two-level Hashtable. _GlobalList maps each repository name,
 * taken from the name attribute of st:Description, to a table mapping attribute names to Attribute
 * objects. Each Attribute holds help text, a min/max or enum constraint, and default values.
 * Callers go through Open, RetrieveAttributes and Close for each file. Files naming the same
 * repository merge into one table. Errors go to the console, to an appended log file, or nowhere,
 * depending on the log path given.
 */
using System;
using System.Xml;
using System.Collections;
using System.IO;
using System.Text;

namespace SettingsExport
{
	class SettingsXMLExtractor
	{
		XmlTextReader _reader;
		public Hashtable _GlobalList;
		Hashtable _RepoTable;
		string _currentRepoName;
		string _logPath;
		FileStream _logStream;
		ASCIIEncoding _encoding;
		bool consoleTrace=false;
		
		public SettingsXMLExtractor(string iLogPath)
		{
			// A null path disables logging, "console" sends messages to standard output, and any
			// other value is used as a log file path.
			if(iLogPath!=null)
			{
				if(iLogPath!="console")
					_logPath=iLogPath;
				else
					consoleTrace=true;
			}
			
			_encoding=new System.Text.ASCIIEncoding();
			_logStream=null;
			_GlobalList=new Hashtable();
		}
		
		public void Open(string iPath)
		{
			// The log file is opened once, on the first Open, in append mode, and is kept open
			// across files.
			if((_logStream==null)&&(_logPath!=null))
				_logStream=File.Open(_logPath,FileMode.Append,FileAccess.Write);
				
			_reader=new XmlTextReader(iPath);
			// With no resolver, external resources such as DTDs referenced by the XML are not
			// fetched.
			_reader.XmlResolver=null;
		}
		
		public void Close()
		{
			_reader.Close();
			_reader=null;
		}
		
		/// <summary>
		/// Scans forward to the first st:Description element. An existing table for that repository
		/// name is reused, so attributes from several files merge, and duplicate names across them
		/// get logged. Every shown path returns 0.
		/// </summary>
		private int RetrieveSettingRepo()
		{
			do
			{
				_reader.Read();
			}
			while((_reader.NodeType!=XmlNodeType.Element || _reader.Name!="st:Description")&&(!_reader.EOF));
		
			_reader.MoveToAttribute("name");
			_currentRepoName=_reader.Value;
			if(_GlobalList.ContainsKey(_currentRepoName))
			{
				_RepoTable=(Hashtable)_GlobalList[_currentRepoName];
				return 0;
			}
			
			_RepoTable=new Hashtable();
			_GlobalList.Add(_currentRepoName,_RepoTable);
			return 0;
		}
		
		public int RetrieveAttributes()
		{
			int ret=0;
			
			if(_RepoTable==null)
			{
				ret=RetrieveSettingRepo();
				if(ret!=0)
					return ret;
			}
				
			// The match is on name alone, so the first node named st:attributes stops the scan.
			do
			{
				_reader.Read();
			} while(_reader.Name!="st:attributes" && !_reader.EOF);
			
			
			if(_reader.Name=="st:attributes")
			{
				// Starts at the first st:attribute child. ReadToFollowing then finds the next
				// st:attribute anywhere later in the document. For a repeated name, the first
				// entry is kept and later ones are only logged.
				_reader.ReadToDescendant("st:attribute");
				Attribute newAttr;
				do{
					newAttr=new Attribute();
					RetrieveAttribute(newAttr);
					if (_RepoTable.ContainsKey(newAttr._name))
						LOG_ERROR("XML Syntax error, setting repository "+_currentRepoName+" contains two attributes called "+newAttr._name+"\n");
					else
						_RepoTable.Add(newAttr._name,newAttr);
					
				} while(_reader.ReadToFollowing("st:attribute") && !_reader.EOF);
			}
			// Clearing the table makes the next call look up the repository again from the
			// next file's st:Description, also after a file with no st:attributes.
			_RepoTable=null;
			return 0;
		}
		
		/// <summary>
		/// Reads one st:attribute in this order: Name, optional st:role, optional st:detailedRole,
		/// then one constraint element read up to its closing tag. It returns -1 only if the
		/// document ends right after the role.
		/// </summary>
		private int RetrieveAttribute(Attribute iAttr)
		{
			_reader.MoveToAttribute("Name");
			iAttr._name=_reader.Value;
			_reader.MoveToElement();
			
			// A missing or blank role still yields the attribute, with help text "Undocumented".
			// The role is looked for only as the first child, so a missing one is not taken from
			// the next attribute.
			_reader.Read();
			bool isRole=_reader.IsStartElement("st:role");
			String helptext=isRole?_reader.ReadString():"";
			if ((isRole)&&(helptext!="")&&(helptext.Trim()!=""))
				iAttr._helpText=helptext;
			else
			{
				iAttr._helpText="Undocumented";
				LOG_ERROR("No role found for attribute "+iAttr._name+" in setting repository "+_currentRepoName+"\n");
			}
			_reader.MoveToElement();
			
			// Without a role the reader already stands on the constraint element.
			if (isRole)
			do 
			{
			  _reader.Read();
			  if (_reader.EOF)
			  {
			 	LOG_ERROR("syntax error with settings xml "+_reader.BaseURI);
			 	return -1;
			  }
			} while (_reader.NodeType!=XmlNodeType.Element);
			if (_reader.Name == "st:detailedRole")
			{
			    do 
			      _reader.Read();
			    while (_reader.NodeType!=XmlNodeType.Element);
			}
			// The loop below ends at the end tag with this name, whichever constraint kind it is.
			string constraintElementName=_reader.Name; //would be either value range or enum
			String constraintText;
			
			_reader.Read();
			do
			{
				if (_reader.Name=="st:min" && (_reader.NodeType==XmlNodeType.Element))
				{
					constraintText=_reader.ReadString();
					iAttr._constraint=new MinMaxConstraint();
					((MinMaxConstraint)iAttr._constraint).min=constraintText;
				}
				// st:max writes into the MinMaxConstraint created by st:min, so min must come
				// before max.
				if (_reader.Name=="st:max" && (_reader.NodeType==XmlNodeType.Element))
				{
					constraintText=_reader.ReadString();
					((MinMaxConstraint)iAttr._constraint).max=constraintText;
				}
				if (_reader.Name=="st:enum" && (_reader.NodeType==XmlNodeType.Element))
				{
					iAttr._constraint=new EnumConstraint();

					// Collects every st:value until the closing st:enum.
					_reader.Read();
					do
					{
						if(_reader.Name=="st:value")
						{
							constraintText=_reader.ReadString();
							((EnumConstraint)iAttr._constraint).AddValue(constraintText);
						}			
						_reader.Read();
					} 
					while((_reader.NodeType!=XmlNodeType.EndElement || _reader.Name!="st:enum")&& !_reader.EOF);
				}
				if (_reader.Name=="st:default" && (_reader.NodeType==XmlNodeType.Element))
				{
					// With no size attribute or size="1", one value is read. Any other size, such
					// as "3", collects every st:value until the closing st:default.
					bool isMulti=_reader.MoveToAttribute("size");
					if ((_reader.Value=="1")||(!isMulti))
					{
						_reader.ReadToFollowing("st:value");
						iAttr.default_values=new ArrayList();
						constraintText=_reader.ReadString();
						iAttr.default_values.Add(constraintText);
					}
					else
					{
						constraintText="";
						iAttr.default_values=new ArrayList();
						do
						{
							if(_reader.Name=="st:value")
							{
								constraintText=_reader.ReadString();
								iAttr.default_values.Add(constraintText);
							}			
							_reader.Read();
						} 
						while((_reader.NodeType!=XmlNodeType.EndElement || _reader.Name!="st:default")&& !_reader.EOF);
					}
				}
				
				_reader.Read();
			}
			while((_reader.NodeType!=XmlNodeType.EndElement || _reader.Name!=constraintElementName) && !_reader.EOF);
			return 0;
		}
		
		void LOG_ERROR(string iErr)
		{
			// File entries are written as "timestamp: message" in ASCII and flushed on each write.
			// With no log path and no console mode, messages are dropped.
			if(consoleTrace)
				Console.WriteLine(iErr);
			else
				if(_logStream!=null)
				{
					string tmp;
					tmp=DateTime.Now.ToString();
					tmp+=": "+iErr+"\n";
					_logStream.Write(_encoding.GetBytes(tmp),0,_encoding.GetByteCount(tmp));
					_logStream.Flush();
				}
		}
	}
}
