using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;

namespace Dranelix
{
	/// <summary>
	/// Base class for application settings. Provide for the framework for lading, saving and accessing any value stored in the settings.
	/// </summary>
	[XmlRoot("AppSettings")]
    [Serializable()]
	public class AppSettings 
	{
			/// <summary>
			/// Single shared instance returned by Settings; Load replaces it rather than filling
			/// the instance it is called on.
			/// </summary>
			protected static AppSettings appSettings=new AppSettings();
		
			/// <summary>
			/// Synchronized wrapper, so concurrent indexer reads and writes on one instance are
			/// serialized; enumeration still needs its own locking.
			/// </summary>
			protected System.Collections.Hashtable settings=Hashtable.Synchronized(new Hashtable());

			public AppSettings() {}

			[XmlAnyElement("Setting")]
			public XmlElement[] Setting 
			{
				//XML export to savable containers
				get  
				{ 
					return Helpers.SerializeHashtable(this.settings, "Setting");
				}

				//XML import from savable containers
				set  
				{ 
					// Replaces the whole table on import, so keys absent from the file do not
					// survive a load.
					settings=Helpers.DeserializeHashtable_String_String(value); 
				}
			}
		
			public static AppSettings Settings { get { return appSettings; } }


			public string this[string index]{
												// Yields null both for a missing key and for a value
												// that is not a string.
												get{ return settings[index] as string; }
												set { settings[index]=value; }
											}


		public void Remove(string index) {settings.Remove(index);}

		/// <summary>
		/// Loads a text file containing the config as an XML document and parses it into the ApplicationSettings object.
		/// </summary>
		/// <param name="fileName">The file to load the settings from.</param>
		public virtual void Load(string fileName)
		{
			XmlSerializer serializer=new XmlSerializer(typeof(AppSettings));
			using(StreamReader reader=new StreamReader(fileName))
			{			
				// Load swaps the static instance; "this" keeps its old values, and a root that is
				// not AppSettings leaves Settings null.
				appSettings=serializer.Deserialize(reader) as AppSettings;
			}

		}


		/// <summary>
		/// Save the settings to a XML text file.
		/// </summary>
		/// <param name="fileName">The file to save to.</param>
		public virtual void Save(string fileName)
		{
			XmlSerializer serializer=new XmlSerializer(typeof(AppSettings));
			using(StreamWriter sw=new StreamWriter(fileName))
			{
				// Writes this instance, which after Load may differ from the one Settings returns.
				serializer.Serialize(sw,this);
			}		

		}

	}
}
