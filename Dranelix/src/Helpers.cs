/*
 * Static utilities shared across the program. InitializeResMgr builds a process-wide
 * ResourceManager that GetString reads. Typed readers fetch configuration values, and further
 * helpers clean split arrays, convert Hashtables to and from XML elements and cache the assembly
 * directory. The ResourceManager is a static field, so GetString returns null until
 * InitializeResMgr has run, and a later call replaces it for every caller.
 */
using System;
using System.Text;
using System.Reflection;
using System.Configuration;
using System.Globalization;
using System.Resources;
using System.Collections;
using System.Web;
using System.Xml;

namespace Dranelix
{
	public class Helpers
	{
		/// <summary>
		/// Sets the UI culture only on the calling thread. Defaults are the current culture and the
		/// assembly containing this class.
		/// </summary>
		public static void InitializeResMgr(CultureInfo ci, string baseName, Assembly assembly)
		{
			if (ci == null)
				ci = System.Threading.Thread.CurrentThread.CurrentCulture;
			if (assembly == null)
				assembly = System.Reflection.Assembly.GetExecutingAssembly();
			System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
			rm = new ResourceManager(baseName, assembly);
		}

		public static string GetString(string resourceName, params object[] args)
		{
			if (rm == null)
				return null;
			string str = rm.GetString(resourceName);
			if (str == null)
				return null;

			if (args == null || args.Length == 0)
				return str;

			StringBuilder rawRes;
			try
			{
				// On a format failure the fallback text lists the resource name and each argument,
				// separated by ':'. Example: "Hi {0} {1}" with one argument ends up there.
				return String.Format(str, args);
			}
			catch
			{
				rawRes = new StringBuilder("Problem formatting resource string - showing raw data instead: ");
				rawRes.Append(resourceName);
				foreach (object o in args)
				{
					rawRes.Append(":");
					rawRes.Append(o.ToString());
				}
				return rawRes.ToString();
			}
		}
		/// <summary>
		/// A fixed culture makes GetAppSettingDouble read "1.5" as 1.5 whatever the machine's
		/// culture is.
		/// </summary>
		protected static CultureInfo ciUSA = new CultureInfo("en-US", false);
		protected static ResourceManager rm = null;
		protected Helpers()
		{
		}

		//needed for access to app setting since this class has no access to an HttpContext
		public static bool GetAppSettingString(string valueName, ref string val)
		{
			// Returns true whenever the lookup runs, even when the setting is absent. val then
			// keeps its value, so callers pass their default in.
			try
			{
				string str = GetAppSetting(valueName);
				if(str != null)
					val = str;
				return true;
			}
			catch(Exception) //fails: probably no setting available... not problematic
			{
				return false;
			}
		}
		public static bool GetAppSettingLogLevel(string valueName, ref LogMgr.LogLevel val)
		{
			try
			{
				string str = GetAppSetting(valueName);
				if(str != null)
					val = (LogMgr.LogLevel)Enum.Parse(typeof(LogMgr.LogLevel), str);
				return true;
			}
			catch(Exception) //fails: probably no setting available... not problematic
			{
				return false;
			}
		}
		public static bool GetAppSettingInt(string valueName, ref int val)
		{
			try
			{
				// Text that is not a number makes Parse throw, so the method returns false and val
				// keeps its prior value.
				string str = GetAppSetting(valueName);
				if(str != null)
					val = Int32.Parse(str);
				return true;
			}
			catch(Exception) //fails: probably no setting available... not problematic
			{
				return false;
			}
		}
		public static bool GetAppSettingLong(string valueName, ref long val)
		{
			try
			{
				string str = GetAppSetting(valueName);
				if(str != null)
					val = long.Parse(str);
				return true;
			}
			catch(Exception) //fails: probably no setting available... not problematic
			{
				return false;
			}
		}		
		public static bool GetAppSettingDouble(string valueName, ref double val)
		{
			try
			{
				string str = GetAppSetting(valueName);
				if(str != null)
					val = Double.Parse(str, ciUSA);
				return true;
			}
			catch(Exception) //fails: probably no setting available... not problematic
			{
				return false;
			}
		}

		public static string GetAppSetting(string valueName)
		{
			// A value from AppSettings.Settings takes precedence. Otherwise the configuration
			// file's appSettings section is read.
			string setting = AppSettings.Settings[valueName];
			if (setting != null)
				return setting;
			return ConfigurationSettings.AppSettings[valueName];
		}

		/// <summary>
		/// Counts in a first pass so the result array has the exact size, then copies in a second
		/// pass in the same order. Example: ["a", "", "b"] gives ["a", "b"].
		/// </summary>
		public static string[] RemoveEmpties(string[] splitResult)
		{
			if (splitResult == null)
				return null;

			int valid = 0;
			foreach (string s in splitResult)
				if (s.Length > 0)
					valid++;
			string[] cleanedArr = new string[valid];
			valid = 0;
			foreach (string s in splitResult)
				if (s.Length > 0) 
				{
					cleanedArr[valid] = s;
					valid++;
				}
			return cleanedArr;
		}
		
		/// <summary>
		/// The elements belong to a new XmlDocument of their own, so adding them to another
		/// document requires importing them. Keys and values are URL-encoded into attributes.
		/// </summary>
		public static XmlElement[] SerializeHashtable(Hashtable ht, string elementName)
		{
			XmlDocument xmlDoc = new XmlDocument();
			XmlElement[] elms = new XmlElement[ht.Count];
			int elmIdx = 0;

			foreach (DictionaryEntry de in ht)
			{
				XmlElement elm = xmlDoc.CreateElement(elementName);
				elm.SetAttribute("key", HttpUtility.UrlEncode(de.Key.ToString()));
				elm.SetAttribute("value", HttpUtility.UrlEncode(de.Value.ToString()));
				elms[elmIdx] = elm;
				elmIdx++;
			}
			return elms;
		}
		public static Hashtable DeserializeHashtable_String_Int(XmlElement[] elements)
		{
			Hashtable result = new Hashtable();

			try
			{
				// A null array is caught here and gives an empty table. A value that is not an
				// integer or a repeated key still throws from the loop.
				if (elements.Length == 0)
					return result;
			} catch {return result;}

			foreach (XmlElement elm in elements)
			{
				string key = HttpUtility.UrlDecode(elm.GetAttribute("key"));
				int val = Int32.Parse(HttpUtility.UrlDecode(elm.GetAttribute("value")));
				result.Add(key, val);
			}
			return result;
		}
		public static Hashtable DeserializeHashtable_String_String(XmlElement[] elements)
		{
			Hashtable result = new Hashtable();
			
			try
			{
				if (elements.Length == 0)
					return result;
			} catch {return result;}
			
			foreach (XmlElement elm in elements)
			{
				string key = HttpUtility.UrlDecode(elm.GetAttribute("key"));
				string val = HttpUtility.UrlDecode(elm.GetAttribute("value"));
				result.Add(key, val);
			}
			return result;
		}
		public static string GetExceptionDesc(Exception exp)
		{
			return exp.Message + " " + (exp.InnerException == null ? "" : exp.InnerException.Message) + "(" + exp.StackTrace + ")";
		}

		protected static string assemblyDir = null;
		public static string AssemblyDir
		{
			get
			{
				// Computed once under a lock and then cached for every caller. GetCallingAssembly
				// refers to the assembly that called this getter first. The trailing separator is
				// kept: "C:\app\x.dll" gives "C:\app\".
				lock (typeof(Helpers))
				{
					if (assemblyDir != null)
						return assemblyDir;
					assemblyDir = Assembly.GetCallingAssembly().Location;
					int pos = assemblyDir.LastIndexOfAny(new char[]{'/', '\\'});
					if (pos >= 0)
						assemblyDir = assemblyDir.Substring(0, pos + 1);
					return assemblyDir;
				}
			}
		}	
	}
}
