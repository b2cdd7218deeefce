/*
 * Supplies the database settings shared by the search code through static members. The server kind
 * and the connection values are read from the local machine registry, and user-type names come
 * from appSettings keys that share a fixed prefix. ConnectionString is built once on first read
 * and cached, so later registry changes take effect only after GetConnectionString runs again.
 * CheckConnection tests that string with the matching provider and leaves the outcome in
 * IsConnection and Message for other code to read.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using FirebirdSql.Data.FirebirdClient;
using System.Configuration;
using Microsoft.Win32;

namespace BeldaLio.SearchPanel.Functions
{
	public class Configure
	{
		public Configure()
		{
		}

		#region Методы доступа и atr
		/// <summary>
		/// Признак наличия подключения 
		/// </summary>
		public static bool IsConnection=false;

		/// <summary>
		/// Holds the text of the last exception from CheckConnection; a later successful check does
		/// not clear it.
		/// </summary>
		public static string Message
		{
			get{ return _message; }
		}
		#endregion

		#region Строка подключения
		private static string _connectionString=null;
		#endregion


		#region temple
		/// <summary>
		/// Шаблон для конфигурационного параметра типов клиентов
		/// </summary>
		private static string temple="UserType-";
		#endregion 

		#region registryPath
		/// <summary>
		/// Путь к настройкам в реестре
		/// </summary>
		private static string registryPath="Software\\BeldaLio\\ANS_3";
		#endregion 

		#region Private parameteres
		/// <summary>
		/// Выводится в случае ошибок
		/// </summary>
		private static string _message="";
		#endregion
		
		#region Static methods
		#region Static method GetUserTypes()

		/// <summary>
		/// Collects the suffix of each appSettings key that starts with the prefix and is longer
		/// than it, e.g. key UserType-Admin gives Admin, while a key equal to the prefix is
		/// skipped.
		/// </summary>
		public static System.Collections.ArrayList GetUserTypes()
		{
			System.Collections.ArrayList result=new System.Collections.ArrayList();

			string[] keys = ConfigurationSettings.AppSettings.AllKeys;
			foreach(string key in keys)
			{
				if(key.IndexOf(temple)==0 && key.Length>temple.Length)
				{
					result.Add(key.Substring(temple.Length));
				}
			}
			return result;
		}
		#endregion

		#region Static method GetType(string Name)

		/// <summary>
		/// Returns the appSettings value for the prefix plus Name, or null when that key is
		/// missing.
		/// </summary>
		public static string GetType(string Name)
		{
			string str=null;
			try{
				str=ConfigurationSettings.AppSettings[temple+Name];
			}catch{str=null;}
			return str;
		}
		#endregion

		/// <summary>
		/// Getting database configuration from registry
		/// </summary>
		/// <returns></returns>
		public static SQLServerType SqlServerType 
		{
			get
			{
				// The key is only read, so no write access to HKLM is needed; any unknown or
				// missing value falls back to Embedded.
				string PathToDB=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"SQLServerType",null);
				if(PathToDB!=null)
				{
					if(PathToDB==SQLServerType.MSSQL.ToString()) 
					{
						return SQLServerType.MSSQL;
					}
					else if(PathToDB==SQLServerType.Embedded.ToString()) 
					{
						return SQLServerType.Embedded;
					}
					else 
					{
						return SQLServerType.Embedded;
					}
				}
				return SQLServerType.Embedded;
			}
			set
			{
				// Writes the enum name under the value the getter reads, creating the key if
				// needed; the cached connection string is not rebuilt.
				RegistryKey rk=Registry.LocalMachine.CreateSubKey(registryPath);
				rk.SetValue("SQLServerType",value.ToString());
			}
		}

		public static string ConnectionString
		{
			get 
			{
				if(_connectionString==null)
				{
					GetConnectionString();
				}
				return _connectionString; 
			}
		}

		/// <summary>
		/// Rebuilds and caches the string from the current registry values; call it again after
		/// changing SqlServerType or the stored values.
		/// </summary>
		public static void GetConnectionString()
		{
			string str="";
			if(SqlServerType==SQLServerType.MSSQL)
			{
				//ms sql
				str+=@"server="+@"""" +DatabaseServerHost+ @""";";
				str+=@"database="+@"""" +DatabaseName+ @""";";
				str+=@"uid="+@"""" +DatabaseUser+ @""";";
				str+=@"pwd="+@"""" +DatabaseUserPWD+ @""";";
				str+="Connect Timeout=60;";
			}
			else
			{
				// firebird
				str="ServerType=0;Dialect=3;Port=30052;";
				str+=@"server="+@"""" +DatabaseServerHost+ @""";";
				str+=@"Database="+@"""" +DatabaseName+ @""";";
				str+=@"User="+@"""" +DatabaseUser+ @""";";
				str+=@"Password="+@"""" +DatabaseUserPWD+ @""";";
			}
			_connectionString=str;
		}

		/// <summary>
		/// Getting database configuration from registry
		/// </summary>
		/// <returns></returns>
		private static string DatabaseServerHost
		{
			get
			{
				string str;
				// Only the SQL Server kind reads the host from the registry, falling back to
				// localhost; the Firebird kind always uses localhost.
				if(SqlServerType==SQLServerType.MSSQL)
				{
					str=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"DatabaseServerHost",null);
					if(str!=null)
					{
						return str;
					}
					return "localhost";
				}
				else
				{
					return "localhost";
				}
			}
		}

		/// <summary>
		/// Getting database configuration from registry
		/// </summary>
		/// <returns></returns>
		private static string DatabaseUser
		{
			get
			{
				string str;
				// User and password follow the same pattern: a registry value for SQL Server with
				// a built-in fallback, and a fixed value for Firebird.
				if(SqlServerType==SQLServerType.MSSQL)
				{
					str=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"DatabaseUser",null);
					if(str!=null)
					{
						return str;
					}
					return "sa";
				}
				else
				{
					return "sysdba";
				}
			}
		}

		/// <summary>
		/// Getting database configuration from registry
		/// </summary>
		/// <returns></returns>
		private static string DatabaseUserPWD
		{
			get
			{
				string str;
				if(SqlServerType==SQLServerType.MSSQL)
				{
					str=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"DatabaseUserPWD",null);
					if(str!=null)
					{
						return str;
					}
					return "";
				}
				else
				{
					return "masterkey";
				}
			}
		}

		/// <summary>
		/// Getting database configuration from registry
		/// </summary>
		/// <returns></returns>
		private static string DatabaseName
		{
			get
			{
				// Each server kind reads its own registry value, so switching SqlServerType also
				// switches the database name; both fall back to SearchStorage.
				if(SqlServerType==SQLServerType.MSSQL)
				{
					string str=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"DatabaseNameMSSQL",null);
					if(str!=null)
					{
						return str;
					}
					return "SearchStorage";
				}
				else
				{
					string str=(string)Registry.GetValue("HKEY_LOCAL_MACHINE\\"+registryPath,"DatabaseName",null);
					if(str!=null)
					{
						return str;
					}
					return "SearchStorage";
				}
			}
		}

		
		/// <summary>
		/// Opens and closes a test connection of the configured kind; success sets IsConnection,
		/// while failure clears it and stores the exception text in Message.
		/// </summary>
		public static bool CheckConnection()
		{
			if(SqlServerType==SQLServerType.MSSQL)
			{
				SqlConnection conn=new SqlConnection(ConnectionString);
					
				try
				{
					conn.Open();
					if(conn.State == ConnectionState.Open)
					{
						IsConnection=true;
					}
				}
				catch(Exception e)
				{
					IsConnection=false;
					_message = e.Message;
				}
				// Close runs whether or not Open succeeded, and its errors are ignored so the
				// recorded result stands.
				try
				{
					conn.Close();
				}
				catch{}
			}
			else
			{
				FbConnection conn=new FbConnection(ConnectionString);
					
				try
				{
					conn.Open();
					if(conn.State == ConnectionState.Open)
					{
						IsConnection=true;
					}
				}
				catch(Exception e)
				{
					IsConnection=false;
					_message = e.Message;
				}
				try
				{
					conn.Close();
				}
				catch{}
			}
			return IsConnection;
		}

		#endregion

	}
}
