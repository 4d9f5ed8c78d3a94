/*
 * Supplies the locations of the user and chart Access databases, a Jet OLE DB connection prefix
 * and a client mode for the shared setup base class, and loads download server addresses from the
 * user database. LoadDBData empties both address lists, reads the non-deleted IP_M rows of server
 * type 4 or 5, parses each address text into host, port and directory, and adds the result to the
 * list matching its type. It reports success only when both lists hold at least one address.
 */
using System;
using System.Data.OleDb;
using System.Windows.Forms;
using System.IO;

using Downloader.Core;

namespace Downloader.Profit
{
    public class DPfSetupMgr : DSetupMgr 
    {
        /// <summary>
        /// These codes match the server_type values in IP_M, and the query filters on the same two.
        /// </summary>
        private enum ServerType : int 
        {
            DownloadList = 4,
            DownloadData = 5,
        }

        public override string AppName 
        {
            get 
            {
                return System.Windows.Forms.Application.ProductName;
            }
        }

        public override string UserMDBFullPath 
        {
            get 
            {
                string UserAppDataPath    = System.Windows.Forms.Application.UserAppDataPath.Substring( 0, System.Windows.Forms.Application.UserAppDataPath.Length - 4 ) + ".0.0";

                // Reading Application.UserAppDataPath creates its folder, so a differing version
                // folder is deleted again; Directory.Delete without the recursive flag throws if
                // that folder is not empty.
                if( UserAppDataPath != System.Windows.Forms.Application.UserAppDataPath )
                {
                    System.IO.Directory.Delete( System.Windows.Forms.Application.UserAppDataPath );
                }

                return UserAppDataPath + @"\user.mdb";
            }
        }
        
        public override string ChartMDBFullPath 
        {
            get 
            {
                return System.Windows.Forms.Application.StartupPath + @"\chart.mdb";
            }
        }

        public override string UserMDBSetupPath 
        {
            get 
            {
                return System.Windows.Forms.Application.StartupPath + @"\user.mdb";
            }
        }
        
        public override string ChartMDBSetupPath {
            get 
            {
                return System.Windows.Forms.Application.StartupPath + @"\chart.mdb";
            }
        }
        
        /// <summary>
        /// Temporary chart database kept beside the installed copy in the startup folder.
        /// </summary>
        public override string ChartMDBTmpPath {
            get 
            {
                return System.Windows.Forms.Application.StartupPath + @"\chart1.mdb";
            }
        }

        public override string ConnectStr
        {
            get
            {
                // The data source is left empty, so a database path must be appended before use.
                return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=";
            }
        }

        public override int ClientMode 
        {
            get
            {
                return 1;
            }
        }

        public DPfSetupMgr()
        {}


        public override bool LoadDBData() 
        {
            // Clearing first makes a reload replace the lists rather than add duplicates to them.
            DownloadListIPArray.Clear();
            DownloadDataIPArray.Clear();
            try 
            {
                using ( OleDbConnection connection = ADOConnectUserMDB() ) 
                {
                    OleDbCommand command        = connection.CreateCommand();
                    
                    // Server types are compared as text, and rows whose delete_time is null or
                    // zero count as live.
                    command.CommandText        = "Select ip_adress, server_type From IP_M Where (server_type = '4' or server_type = '5') And (delete_time Is null Or delete_time = 0) order by server_type";                    
                    using( OleDbDataReader reader     = command.ExecuteReader() ) 
                    {
                        while( reader.Read() ) 
                        {								
                            // Rows missing either the address or the type are skipped.
                            if( !reader.IsDBNull ( 0 ) && !reader.IsDBNull ( 1 ) ) 
                            {
                                string IPDirectory       = reader.GetString( 0 ).Trim();
                                // A colon marks an explicit port; without one the text is host
                                // plus an optional directory.
                                string[] AddressParts    = IPDirectory.Split( ':' );                            

 
                                string commAddress;   //주소
                                int port;           //포트번호
                                string directory;     //세부 Directory

                                commAddress = "";
                                // Port 80 applies when the address names no port.
                                port = 80;
                                directory = "";

                                try 
                                {                           
                                    if( AddressParts.Length == 1 ) 
                                    {
                                        int index       = IPDirectory.IndexOf("/");
                                        if( index > 0 ) 
                                        {
                                            commAddress = IPDirectory.Substring( 0, index );
                                            directory = IPDirectory.Substring( index + 1 );
                                        }
                                        else 
                                        {
                                            commAddress = IPDirectory;
                                        }
                                    }
                                    else if( AddressParts.Length >= 2 ) 
                                    {
                                        commAddress = AddressParts[0];
                                        // For "host:8080/list" the port is 8080 and the directory
                                        // "list"; any parts after a second colon are ignored.
                                        int index       = AddressParts[1].IndexOf("/");
                                        if( index > 0 ) 
                                        {
                                            port    = Convert.ToInt32( AddressParts[1].Substring( 0, index ) );
                                            directory = AddressParts[1].Substring( index + 1 );
                                        }
                                        else 
                                        {
                                            port    = Convert.ToInt32( AddressParts[1] );
                                        }
                                    }
                                    else 
                                    {
                                        continue;
                                    }                                
                                
                                    DIPAddress TmpIPAddress = new DIPAddress( commAddress, port, directory );
                                    
                                    // The type column is read as text and converted; a value other
                                    // than 4 or 5 would add the address to neither list.
                                    if( Convert.ToInt32( reader.GetString( 1 ) ) == (int)ServerType.DownloadList ) 
                                    {
                                        DownloadListIPArray.Add( TmpIPAddress );
                                    }                                
                                    else if( Convert.ToInt32( reader.GetString( 1 ) ) == (int)ServerType.DownloadData ) 
                                    {
                                        DownloadDataIPArray.Add( TmpIPAddress );
                                    }
                                }
                                catch( System.IndexOutOfRangeException )
                                {
                                    continue;
                                }
                                catch( System.FormatException )
                                {
                                    continue;
                                }
                            }
                        }
                        reader.Close();
                    }
                    connection.Close();
                }
            }
            catch( OleDbException Ex ) 
            {
                // On a database error the lists keep whatever rows were added before the failure,
                // and the count check below still runs.
                ErrorExitSystem( Ex );
            }

            // Downloading needs both a list server and a data server, so one empty list means
            // failure.
            if( DownloadListIPArray.Count > 0 && DownloadDataIPArray.Count > 0 ) 
            {
                return true;
            }
            else 
            {
                return false;
            }
        }		
    }
}
