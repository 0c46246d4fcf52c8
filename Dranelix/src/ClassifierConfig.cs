using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Dranelix
{
	/// <summary>
	/// A helper class for storing the classifier data
	/// </summary>
	[XmlRoot("ClassifierConfig")]
    [Serializable()]
	public class ClassifierConfig
	{
		/// <summary>
		/// Each table maps to repeated elements named here; the public Hashtables below are ignored
		/// by the serializer so only these properties round-trip.
		/// </summary>
		[XmlAnyElement("SpamURL")]
			public XmlElement[] ExplicitSpamURLs 
		{
			//XML export to savable containers
			get  
			{ 
				return Helpers.SerializeHashtable(this.explicitSpamURLs, "SpamURL");
			}

			//XML import from savable containers
			set  
			{ 
				// The setter replaces the whole table, so entries absent from the file are gone
				// after loading.
				explicitSpamURLs=Helpers.DeserializeHashtable_String_Int(value); 
			}
		}

		[XmlAnyElement("CommURL")]
			public XmlElement[] ExplicitCommURLs 
		{
			//XML export to savable containers
			get  
			{ 
				return Helpers.SerializeHashtable(this.explicitCommURLs, "CommURL");
			}

			//XML import from savable containers
			set  
			{ 
				explicitCommURLs=Helpers.DeserializeHashtable_String_Int(value); 
			}
		}

		[XmlAnyElement("HamURL")]
			public XmlElement[] ExplicitHamURLs 
		{
			//XML export to savable containers
			get  
			{ 
				return Helpers.SerializeHashtable(this.explicitHamURLs, "HamURL");
			}

			//XML import from savable containers
			set  
			{ 
				explicitHamURLs=Helpers.DeserializeHashtable_String_Int(value); 
			}
		}

		[XmlAnyElement("SpamToken")]
			public XmlElement[] SpamTokens 
		{
			//XML export to savable containers
			get  
			{ 
				return Helpers.SerializeHashtable(this.spamTokens, "SpamToken");
			}

			//XML import from savable containers
			set  
			{ 
				spamTokens=Helpers.DeserializeHashtable_String_Int(value); 
			}
		}

		[XmlAnyElement("CommToken")]
			public XmlElement[] CommTokens 
		{
			//XML export to savable containers
			get  
			{ 
				return Helpers.SerializeHashtable(this.commTokens, "CommToken");
			}

			//XML import from savable containers
			set  
			{ 
				commTokens=Helpers.DeserializeHashtable_String_Int(value); 
			}
		}

		[XmlAnyElement("HamToken")]
			public XmlElement[] HamTokens 
		{
			//XML export to savable containers
			get  
			{ 
				return Helpers.SerializeHashtable(this.hamTokens, "HamToken");
			}

			//XML import from savable containers
			set  
			{ 
				hamTokens=Helpers.DeserializeHashtable_String_Int(value); 
			}
		}

		/// <summary>
		/// Url tables hold the int text hash from MarkAsCategory; a non-int value makes the lookup
		/// treat the url as unmarked.
		/// </summary>
		[XmlIgnore()]
		public Hashtable explicitSpamURLs = new Hashtable();
			
		[XmlIgnore()]
		public Hashtable explicitCommURLs = new Hashtable();

		[XmlIgnore()]
		public Hashtable explicitHamURLs = new Hashtable();

		/// <summary>
		/// Token tables map a token to the number of marked examples containing it; counts stay
		/// above zero because zero entries are removed.
		/// </summary>
		[XmlIgnore()]
		public Hashtable spamTokens = new Hashtable();
			
		[XmlIgnore()]
		public Hashtable commTokens = new Hashtable();

		[XmlIgnore()]
		public Hashtable hamTokens = new Hashtable();

		/// <summary>
		/// Example counters are divisors in the probability calculation; values of zero or below
		/// are treated as 1 there.
		/// </summary>
		[XmlElement("SpamCount")]
		public int classifiedSpams = 0;

		[XmlElement("CommCount")]
		public int classifiedComms = 0;

		[XmlElement("HamCount")]
		public int classifiedHams = 0;


		public ClassifierConfig()
		{
		}

		

		/// <summary>
		/// Imports config from savable containers
		/// Load data from XML config file
		/// </summary>
		public static ClassifierConfig LoadData(string fileName)
		{
			ClassifierConfig config = null;

			//Load the data from the imported config file
			XmlSerializer serializer=new XmlSerializer(typeof(ClassifierConfig));
			using(StreamReader reader=new StreamReader(fileName))
			{			
				// A root element of another type yields null rather than an exception, and the
				// classifier would then keep a null data set.
				config=serializer.Deserialize(reader) as ClassifierConfig;
			}


			return config;
		}


		/// <summary>
		/// Exports config to savable containers
		/// Save data to XML config file
		/// </summary>
		public virtual void SaveData(string fileName)
		{
			//Save the data to the exported config file
			XmlSerializer serializer=new XmlSerializer(typeof(ClassifierConfig));
			// StreamWriter overwrites the file, so a failure during Serialize can leave it
			// truncated.
			using(StreamWriter sw=new StreamWriter(fileName))
			{
				serializer.Serialize(sw,this);
			}		
		}
	}
}
