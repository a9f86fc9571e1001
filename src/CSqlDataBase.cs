/*
 * Sets up and uses a SQL Server store for scan results. The seven-argument constructor connects to
 * the server, creates the named database if it is absent, and switches the connection to it. It
 * then creates the tables and stored procedures that the later queries call. All work runs over
 * one shared SqlConnection kept in a field, so a caller must construct the object and check IsOpen
 * or m_strErrMsg before sending queries. Errors are mostly caught inside each method and reported
 * through the public m_strErrMsg field, a bool result, or a line in a local log file, instead of
 * being thrown. Data goes in either as SQL text through ExecuteQuery and ExecuteAndRetrieveId, or
 * as DataTable rows through SqlBulkCopy.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

/// <summary>
/// class for containing all the sql engine function
/// </summary>
namespace ODBPerm
{
    /// <summary>
    /// Holds the connection settings and one connection per instance, which stays open until
    /// CloseConnection is called.
    /// </summary>
    public class CSqlDataBase
    {
        /// <summary>
        /// class level variables
        /// </summary>

        string m_strErrorFilePath = "C:\\Program Files (x86)\\SysazoAuditor Suite\\ODBLogFile.txt";
        //user created database name is  stored in this variable
        string m_strDatabaseName = "";

        //SQL server name where the database exist is stored in this variable
        string m_strDataBaseServerIP = "";

        //SQL Server user name in stored in this variable
        string m_strUserName = "";

        //SQL server password is stored in this variable
        string m_strPassword = "";
        //error message string is retreival through this variable
        public string m_strErrMsg = "";

        //bool variable for IntegratedSecurity
        bool m_bIntegratedSecurity;
        /// <summary>
        /// Command timeout in seconds for ExecuteQuery; bulk copies also use it but never go below
        /// 60. The four-argument constructor leaves it at 0, which SqlClient treats as no time
        /// limit.
        /// </summary>
        int m_nQueryTimeOut;
        /// <summary>
        /// Connect timeout in seconds; MakeSQLConnection raises anything under 60 to 60, so 0 and
        /// 30 both give 60.
        /// </summary>
        int m_iConnTimeOut;

        /// <summary>
        /// The single connection that every query and bulk copy uses; each connect method reassigns
        /// it, and it stays null if no SqlConnection was ever built.
        /// </summary>
        SqlConnection m_SecuritySqlConnection;
        /// <summary>
        /// Makes ExecuteQuery send one command at a time over the shared connection; the other
        /// methods here send commands without taking it.
        /// </summary>
        private object lockThis = new object(); // to get lock object

        /// <summary>
        /// constructor for CSqlDataBase class
        /// will take authentication details
        /// </summary>
        public CSqlDataBase(string strDatabaseName, string strDataBaseServerIP, string strUserName, string strPassword, bool bIntegratedSecurity, int nQueryTimeOut, int iConnTimeOut)
        {
            m_strDatabaseName = strDatabaseName;
            m_strDataBaseServerIP = strDataBaseServerIP;
            m_strUserName = strUserName;
            m_strPassword = strPassword;

            m_bIntegratedSecurity = bIntegratedSecurity;
            m_nQueryTimeOut = nQueryTimeOut;
            m_iConnTimeOut = iConnTimeOut;

            // Tables and procedures are created only after the connection is open and has been
            // switched to the target database, so they are built inside that database. If either
            // step fails, nothing else runs and the reason stays in m_strErrMsg.
            if (MakeSQLConnection() && CreateDatabase(strDatabaseName))
            {
                // CreateTable runs before CreateProcedure, and CreateProcedure clears m_strErrMsg
                // when it finishes, so after a successful connect the field ends empty and any
                // table-creation error is recorded only in the log file.
                CreateTable();
                CreateProcedure();
            }
        }


        /// <summary>
        /// True only when a connection object exists and reports Open; after a failed connect it
        /// returns false.
        /// </summary>
        public bool IsOpen()
        {
            if (m_SecuritySqlConnection != null && m_SecuritySqlConnection.State == ConnectionState.Open)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Connects to the server without choosing a database and without setting timeouts, so the
        /// connect timeout becomes 60 seconds, ExecuteQuery runs with timeout 0, and no tables or
        /// procedures are created. Success shows only through IsOpen or m_strErrMsg.
        /// </summary>
        public CSqlDataBase( string strDataBaseServerIP, 
                             string strUserName, 
                             string strPassword, bool bIntegratedSecurity)
        {
            
            m_strDataBaseServerIP = strDataBaseServerIP;
            m_strUserName = strUserName;
            m_strPassword = strPassword;

            m_bIntegratedSecurity = bIntegratedSecurity;


            MakeSQLConnection();
        }

        /// <summary>
        /// function used to open connection with database
        /// </summary>
        /// <returns>
        /// returns true if connection is successful
        /// else returns false
        /// </returns>
        bool OpenDataBaseConnection()
        {
            // Cleared first so that a message left by an earlier call is not taken as this call's
            // failure.
            m_strErrMsg = "";

            try
            {
                SqlConnectionStringBuilder cnStrBld = new SqlConnectionStringBuilder();

                // Unlike MakeSQLConnection, this builder names the database through InitialCatalog
                // and sets no connect timeout, so the SqlClient default applies.
                cnStrBld.InitialCatalog = m_strDatabaseName;
                cnStrBld.DataSource = m_strDataBaseServerIP;

                if (m_bIntegratedSecurity)
                {
                    cnStrBld.IntegratedSecurity = true;
                }
                else
                {
                    cnStrBld.UserID = m_strUserName;
                    cnStrBld.Password = m_strPassword;
                }

                string strConnString = cnStrBld.ConnectionString;

                if (cnStrBld.IntegratedSecurity)
                {
                    // When the built text contains "Integrated Security=True", the value is
                    // rewritten to SSPI; otherwise Replace leaves the string as it is.
                    strConnString = strConnString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }

                // Replaces whatever connection the field held before; if Open then throws, the
                // field keeps the new unopened object and IsOpen returns false.
                m_SecuritySqlConnection
                   = new SqlConnection(strConnString);


                m_SecuritySqlConnection.Open();
            }
            catch (Exception e)
            {
                // The exception text is kept for callers and also written to the log; the method
                // returns false instead of throwing.
                m_strErrMsg = e.Message;

                WriteErrorLog(m_strErrMsg);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the shared connection to the server only, with no InitialCatalog, so the session
        /// starts in the login's default database until CreateDatabase moves it to the target.
        /// </summary>
        private bool MakeSQLConnection()
        {
            m_strErrMsg = "";

            try
            {
                SqlConnectionStringBuilder cnStrBld = new SqlConnectionStringBuilder();

                cnStrBld.DataSource = m_strDataBaseServerIP;

                if (m_bIntegratedSecurity)
                {
                    cnStrBld.IntegratedSecurity = true;
                }
                else
                {
                    cnStrBld.UserID = m_strUserName;
                    cnStrBld.Password = m_strPassword;
                }

                // Enforces a 60-second minimum: m_iConnTimeOut 15 gives 60, and 90 stays 90.
                if (m_iConnTimeOut < 60)
                    cnStrBld.ConnectTimeout = 60;
                else
                    cnStrBld.ConnectTimeout = m_iConnTimeOut;

                string strConnString = cnStrBld.ConnectionString;


                if (cnStrBld.IntegratedSecurity)
                {
                    strConnString = strConnString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }

                // A second builder parses the final string so the password can be masked with
                // asterisks before logging; with integrated security there is no password and the
                // string is logged unchanged.
                SqlConnectionStringBuilder logStrBld = new SqlConnectionStringBuilder(strConnString);
                if (!string.IsNullOrEmpty(logStrBld.Password))
                    logStrBld.Password = "****";
                // Logged on every connect attempt before Open, so the log records the target
                // server and login even when the connect then fails.
                WriteErrorLog(logStrBld.ConnectionString);

                m_SecuritySqlConnection
                   = new SqlConnection(strConnString);


                m_SecuritySqlConnection.Open();
            }
            catch (Exception e)
            {
                // Both provider messages mean the server could not be reached, so they are merged
                // into one short message; any other error text passes through unchanged.
                if (e.Message.Contains("provider: Named Pipes Provider, error: 40") ||
                    e.Message.Contains("provider: TCP Provider, error: 0"))
                    m_strErrMsg = "Unable to access SQL server.";
                else
                    m_strErrMsg = e.Message;

                WriteErrorLog(m_strErrMsg);

                return false;
            }

            return true;
        }


        /// <summary>
        /// Creates each stored procedure in its own CREATE PROCEDURE batch. A procedure that
        /// already exists makes its CREATE fail inside ExecuteQuery, which returns false and
        /// records the message instead of throwing. As a result the try blocks around each batch
        /// rarely fire, and one failure never stops the later batches.
        /// </summary>
        internal void CreateProcedure()
        {

            // Finds or inserts a scan by name. If the scan exists, its time, servers, DC and
            // WEBAPPNAME are overwritten and its SCAN_ID is returned; if not, a row is inserted
            // and its identity comes back through @@IDENTITY. The TenantName value is stored in
            // the WEBAPPNAME column.
            string strQuery = @"CREATE PROCEDURE [dbo].[sp_GetScanIDByNameODB]
				( 
					@SCAN_NAME	[nvarchar] (255) ='', 
					@SCAN_TIME 	NVARCHAR(50) = NULL, 
					@SPSERVERS NVARCHAR(1024) = NULL, 
					@DC_ID		INTEGER,
                    @TenantName NVARCHAR(1024) = NULL
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @SCAN_ID INTEGER 
					SELECT @SCAN_ID	= (SELECT TOP 1 SCAN_ID FROM dbo.tblScanODB WHERE SCAN_NAME = @SCAN_NAME) 
					if @SCAN_ID is NULL 
						BEGIN 
							INSERT INTO dbo.tblScanODB
								([SCAN_NAME],
                                [SCAN_TIME],
                                [SPSERVERS],
                                [DC_ID],
                                [WEBAPPNAME])
							VALUES ( 
								@SCAN_NAME, 
								@SCAN_TIME, 
								@SPSERVERS,
								@DC_ID,
                                @TenantName
							)
							SET @SCAN_ID = @@IDENTITY
						END
					ELSE
					BEGIN
						UPDATE dbo.tblScanODB SET SCAN_TIME = @SCAN_TIME, SPSERVERS= @SPSERVERS, DC_ID = @DC_ID, WEBAPPNAME = @TenantName WHERE SCAN_ID = @SCAN_ID AND SCAN_NAME = @SCAN_NAME
					END
					SELECT @SCAN_ID
				END";

            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }

            // Same find-or-update on tblScanODB as sp_GetScanIDByNameODB but without DC or tenant
            // parameters: new rows get DC_ID 0, and updates leave DC_ID and WEBAPPNAME as they
            // were.
            strQuery = @"CREATE PROCEDURE [dbo].[GetScanIDByNameExch]
				( 
					@SCAN_NAME	[nvarchar] (255) ='', 
					@SCAN_TIME 	NVARCHAR(50) = NULL, 
					@SPSERVERS NVARCHAR(1024) = NULL
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @SCAN_ID INTEGER 
					SELECT @SCAN_ID	= (SELECT TOP 1 SCAN_ID FROM dbo.tblScanODB WHERE SCAN_NAME = @SCAN_NAME) 
					if @SCAN_ID is NULL 
						BEGIN 
							INSERT INTO dbo.tblScanODB
								([SCAN_NAME],
                                [SCAN_TIME],
                                [SPSERVERS],
                                [DC_ID])
							VALUES ( 
								@SCAN_NAME, 
								@SCAN_TIME, 
								@SPSERVERS,
								0
							)
							SET @SCAN_ID = @@IDENTITY
						END
					ELSE
					BEGIN
						UPDATE dbo.tblScanODB SET SCAN_TIME = @SCAN_TIME, SPSERVERS= @SPSERVERS WHERE SCAN_ID = @SCAN_ID AND SCAN_NAME = @SCAN_NAME
					END
					SELECT @SCAN_ID
				END";

            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }

            // Returns the DC_ID that matches both the domain and the DC name, inserting a row when
            // none matches; an existing row is never updated.
            strQuery = @"CREATE PROCEDURE [dbo].[sp_GetDCIDByNameODB]
				( 
					@DomainName	[nvarchar] (255) ='', 
					@DC_IP_or_NAME	[nvarchar] (255) ='' 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @DCID INTEGER 
					SELECT @DCID 	= (SELECT TOP 1 DC_ID FROM dbo.tblDCInfoODB WHERE DomainName = @DomainName AND DC_IP_or_NAME = @DC_IP_or_NAME) 
					if @DCID is NULL 
						BEGIN 
							INSERT INTO dbo.tblDCInfoODB ( 
								[DomainName], 
								[DC_IP_or_NAME] 
								) 
							VALUES ( 
								@DomainName, 
								@DC_IP_or_NAME 
							) 
							SET @DCID = @@IDENTITY 
						END 
					SELECT @DCID 
				END";


            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }


            // Site collections are keyed by scan and name: a match has its TYPE rewritten,
            // otherwise a row is inserted, and the selected SPNAME_ID is returned either way.
            strQuery = @"CREATE PROCEDURE [dbo].[sp_GetSiteCollectionIDODB]
				( 
                    @SCAN_ID INTEGER,
					@SPNAME NVARCHAR(255) = NULL, 
                    @TYPE INTEGER
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @SPNAME_ID INTEGER 
					SELECT @SPNAME_ID	= (SELECT TOP 1 SPNAME_ID FROM dbo.tblSiteCollectionODB WHERE SCAN_ID = @SCAN_ID AND SPNAME = @SPNAME) 
					if @SPNAME_ID is NULL 
						BEGIN 
							INSERT INTO [dbo].[tblSiteCollectionODB]
                                                ([SCAN_ID]
                                               ,[SPNAME]
                                               ,[TYPE])
                                         VALUES
                                               (@SCAN_ID
                                               ,@SPNAME
                                               ,@TYPE
                                               )
							SET @SPNAME_ID = @@IDENTITY
						END
					ELSE
					BEGIN
						UPDATE dbo.tblSiteCollectionODB SET SPNAME = @SPNAME, TYPE= @TYPE WHERE SCAN_ID = @SCAN_ID AND SPNAME_ID = @SPNAME_ID
					END
					SELECT @SPNAME_ID
				END";

            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }


            // Owners are looked up by name within a scan; @OwnerType is written only when the row
            // is first inserted and never updated.
            strQuery = @"CREATE PROCEDURE [dbo].[sp_GetOwnerIDByNameODB] 
				( 
					@Scan_ID	[INT], 
					@OwnerName	[nvarchar] (255) ='', 
					@OwnerType	[INT] 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @OwnerID INTEGER 
					SELECT @OwnerID 	= (SELECT TOP 1 Owner_ID FROM dbo.tblOwnerODB WHERE Owner_NAME = @OwnerName AND SCAN_ID = @Scan_ID) 
					if @OwnerID is NULL 
						BEGIN 
							INSERT INTO dbo.tblOwnerODB( 
								[SCAN_ID], 
								[Owner_NAME], 
								[TYPE] 
								) 
							VALUES ( 
								@Scan_ID, 
								@OwnerName, 
								@OwnerType 
							) 
							SET @OwnerID = @@IDENTITY 
						END 
						SELECT @OwnerID 
				END";


            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }



            // Role definitions match on NAME and SCAN_ID only. A match updates BASEPERMISSIONS and
            // TYPE, while ID is written only on insert, with RESERVE1 and RESERVE2 set to 0.
            strQuery = @"CREATE PROCEDURE [dbo].[sp_GetRoleDefIDODB]
				( 
					@ID	[nvarchar] (255) ='', 
					@NAME 	NVARCHAR(50) = NULL, 
					@BASEPERMISSIONS NVARCHAR(max) = NULL, 
                    @TYPE 	NVARCHAR(1024) = NULL, 
					@SCAN_ID		INTEGER 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @PERM_ID INTEGER 
					SELECT @PERM_ID	= (SELECT TOP 1 PERM_ID FROM dbo.tblRoleDefinitionsODB WHERE NAME = @NAME AND SCAN_ID = @SCAN_ID) 
					if @PERM_ID is NULL 
						BEGIN 
							INSERT INTO [dbo].[tblRoleDefinitionsODB]
                                               ([ID]
                                               ,[NAME]
                                               ,[BASEPERMISSIONS]
                                               ,[TYPE]
                                               ,[SCAN_ID]
                                               ,[RESERVE1]
                                               ,[RESERVE2])
                                         VALUES
                                               (@ID
                                               ,@NAME
                                               ,@BASEPERMISSIONS
                                               ,@TYPE
                                               ,@SCAN_ID
                                               ,0
                                               ,0)
							SET @PERM_ID = @@IDENTITY
						END
					ELSE
					BEGIN
						UPDATE dbo.tblRoleDefinitionsODB SET BASEPERMISSIONS= @BASEPERMISSIONS, TYPE = @TYPE WHERE SCAN_ID = @SCAN_ID AND NAME = @NAME
					END
					SELECT @PERM_ID
				END";

            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }

            // Lookup only: returns the PERM_ID for the name within the scan, or a NULL result when
            // there is none, and never inserts.
            strQuery = @"CREATE PROCEDURE [dbo].[sp_GetRoleDefIDByNameODB]
				( 
					@NAME 	NVARCHAR(50) = NULL, 
					@SCAN_ID		INTEGER 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @PERM_ID INTEGER 
					SELECT @PERM_ID	= (SELECT TOP 1 PERM_ID FROM dbo.tblRoleDefinitionsODB WHERE NAME = @NAME AND SCAN_ID = @SCAN_ID) 
					SELECT @PERM_ID
				END";

            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }

            // Users and groups match on NAME within the scan, and an existing row is returned
            // unchanged. A new row gets empty strings in the text reserve columns and 0 in the
            // integer reserve columns.
            strQuery = @"CREATE PROCEDURE [dbo].[sp_GetUserGroupSPIDODB]
				( 
                    @SCAN_TIME 	NVARCHAR(50) = NULL, 
					@NAME 	NVARCHAR(255) = NULL, 
                    @TYPE   INTEGER,
                    @SID NVARCHAR(1024) = NULL,
                    @Member  NVARCHAR(max) = NULL, 
                    @MemberOf    NVARCHAR(max) = NULL,
                    @SCAN_ID		INTEGER 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @USERGP_ID INTEGER 
					SELECT @USERGP_ID	= (SELECT TOP 1 USERGP_ID FROM dbo.tblUserGroupODB WHERE NAME = @NAME AND SCAN_ID = @SCAN_ID) 
					if @USERGP_ID is NULL 
						BEGIN 
							INSERT INTO [dbo].[tblUserGroupODB]
                                   ([SCAN_TIME]
                                   ,[Name]
                                   ,[TYPE]
                                   ,[SID]
                                   ,[Member]
                                   ,[MemberOf]
                                   ,[SCAN_ID]
                                   ,[RESERVE1]
                                   ,[RESERVE2]
                                   ,[RESERVE3]
                                   ,[RESERVEMAX1]
                                   ,[RESERVEMAX2]
                                   ,[RESERVEINT1]
                                   ,[RESERVEINT2])
                             VALUES
                                   (@SCAN_TIME,
                                   @NAME,
                                   @TYPE,
                                   @SID,
                                   @Member,
                                   @MemberOf,
                                   @SCAN_ID,
                                   '',
                                   '',
                                   '',
                                   '',
                                   '',
                                  0,0)
							SET @USERGP_ID = @@IDENTITY
						END
					SELECT @USERGP_ID
				END";

            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }

            // Lookup-only counterpart of sp_GetUserGroupSPIDODB; a name that is not found yields a
            // NULL result.
            strQuery = @"CREATE PROCEDURE [dbo].[sp_GetUserGroupSPIDByNameODB]
				( 
					@NAME 	NVARCHAR(255) = NULL, 
                    @SCAN_ID		INTEGER 
				) 
				AS 
				BEGIN 
				SET NOCOUNT ON 
					DECLARE @USERGP_ID INTEGER 
					SELECT @USERGP_ID	= (SELECT TOP 1 USERGP_ID FROM dbo.tblUserGroupODB WHERE NAME = @NAME AND SCAN_ID = @SCAN_ID) 
					SELECT @USERGP_ID
				END";

            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }

            // Stores each distinct permission string once per scan: a match only gets its
            // SCAN_DATETIME refreshed, otherwise a row is added, and the ID is returned.
            strQuery = @"CREATE PROCEDURE [dbo].[sp_GetTotalPermisionIdODB]
			            (
                        @strTotalPerm	[nvarchar] (max),
			            @Scan_ID	[INT], 							
 			            @scanDateTime   [datetime]				
			            ) 				
			            AS 				BEGIN 				
			            SET NOCOUNT ON 				
			            DECLARE @strTotalPermID INTEGER 				
			            SELECT @strTotalPermID 	= (SELECT TOP 1 strTotalPerm_ID FROM dbo.tblStrTotalPermODB WHERE StrTotalPerm = @strTotalPerm AND SCAN_ID = @Scan_ID) 				
			            if @strTotalPermID is NULL 				
			            BEGIN 					
			            INSERT INTO dbo.tblStrTotalPermODB
				            ( 					
			            [SCAN_ID], 					
			            [strTotalPerm], 					
			            [SCAN_DATETIME] 					
			            ) 					
			            VALUES ( 					
			            @Scan_ID, 					
			            @strTotalPerm, 					
			            @scanDateTime					
			            ) 					
			            SET @strTotalPermID = @@IDENTITY 				
			            END 				
			            ELSE				
			            BEGIN					
			            UPDATE dbo.tblStrTotalPermODB SET [SCAN_DATETIME] = @scanDateTime where strTotalPerm = @strTotalPerm AND SCAN_ID = @Scan_ID				
			            END				
			            SELECT @strTotalPermID 				
			            END";

            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }

            // Rebuilds tblPathHierarchyODB for one scan from tblContainerODB, where RESERVEINT1 is
            // the depth and RESERVEINT2 is the container's own path key. Depth-1 rows are seeded
            // with Parent_Id = 1 - 2 = -1. Each pass for a deeper level adds the containers whose
            // PARENTPATH_ID equals a stored row's Parent_table_Id and takes that row's PATH_ID as
            // Parent_Id. With a maximum depth of 3, the seed adds depth 1 and the loop adds depths
            // 2 and 3. Existing rows for the scan are deleted first, so reruns do not duplicate
            // them.
            strQuery = @"CREATE procedure [dbo].[sp_CreateTreeRelationTableODB] 
				        (@scanId int) 
				        AS 
				        BEGIN 

				        delete from tblPathHierarchyODB where SCAN_ID = @scanId

					        Declare @maxDepth int = (Select MAX(RESERVEINT1) from tblContainerODB where SCAN_ID = @scanId) 
					        INSERT INTO dbo.tblPathHierarchyODB([Parent_Id], [Scan_Id], [Name], [TYPE] ,
					        [Parent_table_Id], [SPNAME_ID], [Directory_Depth], [SCAN_DATETIME]) 
					        (Select src.RESERVEINT1 - 2, src.SCAN_ID, src.NAME,src.TYPE, RESERVEINT2, src.[SPNAME_ID], 
					        src.RESERVEINT1, src.SCAN_TIME from[tblContainerODB] as src where src.RESERVEINT1 = 1 and SCAN_ID = @scanId) 

					        Declare @OldDepth int = 1 
					        while (@OldDepth < @maxDepth) 
					        Begin 
						        Set @OldDepth = @OldDepth + 1 
						        INSERT INTO dbo.tblPathHierarchyODB([Parent_Id], [Scan_Id], [Name], [TYPE],[Parent_table_Id], [SPNAME_ID], [Directory_Depth], [SCAN_DATETIME]) 
						        (Select Dest.PATH_ID, src.SCAN_ID, src.NAME, src.TYPE, RESERVEINT2, src.[SPNAME_ID], src.RESERVEINT1, src.SCAN_TIME 
						        from[tblContainerODB] as src join tblPathHierarchyODB as dest  on (src.PARENTPATH_ID = Dest.Parent_table_Id and src.SCAN_ID = dest.Scan_Id 
						        and src.SCAN_ID = @scanId and src.RESERVEINT1 = @OldDepth)) 
					        End 
				        END";


            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }

            // Drops and recreates tblTreeDataViewODB on every call. The first dynamic statement
            // copies hierarchy rows whose Parent_table_id is a parent of a matching item.
            // @FileFilter and @MatchCondition are inserted as raw text between the item subquery
            // and the container subquery, so together they must form valid SQL. The loop then adds
            // ancestors level by level from the deepest up: a maximum depth of 4 adds depths 3, 2
            // and 1, each taken from the Parent_Id values of the level below. When @DirFilter
            // starts with the NOT LIKE prefix, the same filter is also applied to the ancestors.
            strQuery = @"CREATE PROCEDURE[dbo].[sp_GenerateTreeViewODB] 
 		                (@SPNameID[nvarchar](max), 
 		                @DirFilter[nvarchar](max), 
 		                @FileFilter[nvarchar](max), 
 		                @DBName[nvarchar](100), 
 		                @MatchCondition[nvarchar](100)) 
 		                AS 
 		                BEGIN 
 		                SET NOCOUNT ON 
 		                IF  EXISTS(SELECT * FROM sys.tables WHERE name = N'tblTreeDataViewODB') 
 		                BEGIN 
 		                DROP TABLE tblTreeDataViewODB 
 		                END 
 		                CREATE TABLE[tblTreeDataViewODB] 
 		                (PATH_ID[BIGINT], 
 		                Parent_id[BIGINT], 
 		                Name	nvarchar(260), 
		                TYPE	int NULL,
 		                ParentTableId BIGINT, 
 		                SPNAME_ID[INT] not NULL, 
 		                DirectoryDepth[INT]) 

 		                Declare @sql nvarchar(max) 
 		                SET @sql = ('use [' + @DBName + '] 	 
 		                INsert into tblTreeDataViewODB(PATH_ID, Parent_Id, Name,TYPE, ParentTableId, SPNAME_ID, DirectoryDepth) 
 		                (Select PATH_ID, Parent_Id, Name, TYPE, Parent_table_id, SPNAME_ID, Directory_Depth from tblPathHierarchyODB 
 		                where Parent_table_id in(Select PARENTPATH_ID from tblItemODB where 
 		                SPNAME_ID in('+@SPNameID+') ' + @FileFilter +  @MatchCondition +
 		                ' Select RESERVEINT2 from tblContainerODB where SPNAME_ID in (' + @SPNameID + ') ' + @DirFilter + ' ) 
 		                )')	 
 		                EXECUTE(@sql) 
 		                Declare @Max_Count INTEGER 
 		                Select @Max_Count = (Select MAX(DirectoryDepth) from tblTreeDataViewODB) 
 		                DECLARE @Iterator INT 
 		                SET @Iterator = @Max_Count 
 		                Declare @ParentIterator nvarchar(10) 
 		                Declare @ChildIterator nvarchar(10) 
 		                WHILE(@Iterator > 1) 
 		                BEGIN 
 		                SET @ParentIterator = @Iterator 
 		                SET @ChildIterator = @Iterator - 1 
 		                if (left(@DirFilter, 20) = ('AND ([NAME] NOT LIKE')) 
 		                BEGIN 
 			                SET @sql = ('use [' + @DBName + '] 	 
 			                INsert into tblTreeDataViewODB(PATH_ID, Parent_Id, Name, TYPE, ParentTableId, SPNAME_ID, DirectoryDepth) 
 			                (Select PATH_ID, Parent_Id, Name,TYPE, Parent_table_id, SPNAME_ID, Directory_Depth from tblPathHierarchyODB 
 			                where Directory_Depth = ' + @ChildIterator + ' and PATH_ID in 
 			                (Select Parent_Id from tblTreeDataViewODB where DirectoryDepth = '+ @ParentIterator +')	' + 	@DirFilter + ')') 
 		                END 
 		                ELSE 
 		                BEGIN 
 			                SET @sql = ('use [' + @DBName + '] 	 
 			                INsert into tblTreeDataViewODB(PATH_ID, Parent_Id, Name,TYPE, ParentTableId, SPNAME_ID, DirectoryDepth) 
 			                (Select PATH_ID, Parent_Id, Name,TYPE, Parent_table_id, SPNAME_ID, Directory_Depth from tblPathHierarchyODB 
 			                where Directory_Depth = ' + @ChildIterator + ' and PATH_ID in 
 			                (Select Parent_Id from tblTreeDataViewODB where DirectoryDepth = ' + @ParentIterator +'))') 
 				                END 
 				                EXECUTE(@sql) 
 				                Set @Iterator = @Iterator - 1 
 				                END 
 				                END";

            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }

            // Removes one scan, found by SCAN_NAME, from the item, container, role,
            // site-collection, path, hierarchy, scan, user-group and permission-string tables.
            // After the scan row is gone, it removes domain-controller rows, and the group and
            // user rows tied to them, whose DC_ID no remaining scan refers to.
            strQuery = @"CREATE PROCEDURE[dbo].[sp_DeleteDatasetODB](@SCAN_NAME nvarchar(560))
                        AS
                        BEGIN
                             DECLARE @SCAN_ID INT
                             Select @SCAN_ID = (Select SCAN_ID from tblScanODB where SCAN_NAME = 
                        @SCAN_NAME)
                             delete from tblItemODB where SCAN_ID = @SCAN_ID
                             delete from tblContainerODB where  SCAN_ID = @SCAN_ID
                             delete from tblRoleDefinitionsODB where SCAN_ID = @SCAN_ID
                             delete from tblSiteCollectionODB where SCAN_ID = @SCAN_ID
                             delete from tblParentPathODB where  SCAN_ID = @SCAN_ID
                             delete from tblPathHierarchyODB where SCAN_ID = @SCAN_ID
                             delete from tblScanODB where  SCAN_ID = @SCAN_ID
                             delete from tblUserGroupODB where SCAN_ID = @SCAN_ID
                             delete from tblStrTotalPermODB where SCAN_ID = @SCAN_ID
                             delete from tblGroupMapODB where DC_ID not in (Select DISTINCT DC_ID 
                        from tblScanODB)
                             delete from tblUserMainODB where DC_ID not in (Select DISTINCT DC_ID 
                        from tblScanODB)
                             delete from tblDCInfoODB where DC_ID not in (Select DISTINCT DC_ID 
                        from tblScanODB)
                        END";

            try
            {
                ExecuteQuery(strQuery);
            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }

            // Cleared at the end, so a failure from any CREATE batch above, including one for a
            // procedure that already exists, is not reported to callers.
            m_strErrMsg = "";
        }

        /// <summary>
        /// Creates each table only when sys.tables has no table of that name, so running it against
        /// an existing database leaves data and columns untouched. All statements share one try
        /// block: the first statement that fails stops the rest, and its message is logged. These
        /// commands use the default command timeout and do not take the lock used by ExecuteQuery.
        /// </summary>
        internal void CreateTable()
        {
            string strQuery = "";

            try
            {
                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblDCInfoODB') BEGIN CREATE TABLE tblDCInfoODB(";
                strQuery += "[DC_ID][int] IDENTITY(1,1) PRIMARY KEY,";
                strQuery += "[DomainName][nchar](260) NOT NULL,";
                strQuery += "[DC_IP_or_NAME][nchar](50) NOT NULL";
                strQuery += ") END";
                SqlCommand sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();

                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblOwnerODB') BEGIN CREATE TABLE tblOwnerODB(";
                strQuery += "[Owner_ID][int] IDENTITY(1,1) PRIMARY KEY,";
                strQuery += "[SCAN_ID][int],";
                strQuery += "[Owner_NAME][nvarchar](255) NULL,";
                strQuery += "[TYPE][int]";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();

                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblGroupMapODB') BEGIN CREATE TABLE tblGroupMapODB(";
                strQuery += "[DC_ID][int] ,";
                strQuery += "[SCAN_TIME][datetime] NOT NULL,";
                strQuery += "[SamAccountName][nvarchar](400) NULL,";
                strQuery += "[DistinguishedName][nvarchar](max) NULL,";
                strQuery += "[ObjectSIDSrc][nvarchar](400) NULL,";
                strQuery += "[ObjectSidTarget][nvarchar](400) NULL,";
                strQuery += "[DirectIndirectGroupMembers][nvarchar](max) NULL,";
                strQuery += "[DirectIndirectGroupMembersSid][nvarchar](max) NULL,";
                strQuery += "[DirectIndirectGroupMembersDistingudhName]\t[nvarchar](max) NULL,";
                strQuery += "[RESERVE1][nvarchar](1024) NULL,";
                strQuery += "[RESERVE2][nvarchar](1024) NULL,";
                strQuery += "[RESERVE3][nvarchar](1024) NULL,";
                strQuery += "[RESERVEMAX1][nvarchar](max) NULL,";
                strQuery += "[RESERVEMAX2][nvarchar](max) NULL,";
                strQuery += "[RESERVEINT1][int] NULL,";
                strQuery += "[RESERVEINT2][int] NULL";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();


                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblUserGroupODB') BEGIN CREATE TABLE tblUserGroupODB(";
                strQuery += "[USERGP_ID][INT] IDENTITY(1,1) PRIMARY KEY,";
                strQuery += "[SCAN_TIME][datetime] NULL,";
                strQuery += "[Name][nvarchar](400) NULL,";
                strQuery += "[TYPE][INT],";
                strQuery += "[SID][nvarchar](400) NULL,";
                strQuery += "[Member][nvarchar](max) NULL,";
                strQuery += "[MemberOf][nvarchar](max) NULL,";
                strQuery += "[SCAN_ID][int],";
                strQuery += "[RESERVE1][nvarchar](1024) NULL,";
                strQuery += "[RESERVE2][nvarchar](1024) NULL,";
                strQuery += "[RESERVE3][nvarchar](1024) NULL,";
                strQuery += "[RESERVEMAX1][nvarchar](max) NULL,";
                strQuery += "[RESERVEMAX2][nvarchar](max) NULL,";
                strQuery += "[RESERVEINT1][int] NULL,";
                strQuery += "[RESERVEINT2][int] NULL";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();


                // SCAN_ID here is the identity that the scan procedures return, and the key that
                // each per-scan table and sp_DeleteDatasetODB filter on.
                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblScanODB') BEGIN CREATE TABLE tblScanODB (";
                strQuery += "[SCAN_ID][int] IDENTITY(1,1) PRIMARY KEY,";
                strQuery += "[SCAN_NAME][nvarchar] (560) NULL,";
                strQuery += "[SCAN_TIME][datetime] NOT NULL,";
                strQuery += "[SPSERVERS][nvarchar] (max) NULL, ";
                strQuery += "[DC_ID][int] NOT NULL ,";
                strQuery += "[WEBAPPNAME][nvarchar] (max) NULL";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();


                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblUserMainODB') BEGIN CREATE TABLE tblUserMainODB (";
                strQuery += "[SCAN_TIME][datetime] NOT NULL,";
                strQuery += "[SamAccountName][nvarchar] (400) NULL,";
                strQuery += "[DC_ID][int] NULL,";
                strQuery += "[DistinguishedName][nvarchar] (max) NULL,";
                strQuery += "[ObjectSID][nvarchar] (400) NULL,";
                strQuery += "[ObjectClass][nvarchar] (400) NULL,";
                strQuery += "[Member][nvarchar] (max) NULL,";
                strQuery += "[MemberOF][nvarchar] (max) NULL,";
                strQuery += "[MemberSID][nvarchar] (max) NULL,";
                strQuery += "[MemberOFSID][nvarchar] (max) NULL,";
                strQuery += "[AssociatedGroup][nvarchar] (max) NULL,";
                strQuery += "[RESERVE1][nvarchar] (1024) NULL,";
                strQuery += "[RESERVE2][nvarchar] (1024) NULL,";
                strQuery += "[RESERVE3][nvarchar] (1024) NULL,";
                strQuery += "[RESERVEMAX1][nvarchar] (max) NULL,";
                strQuery += "[RESERVEMAX2][nvarchar] (max) NULL,";
                strQuery += "[RESERVEINT1][int]\tNULL,";
                strQuery += "[RESERVEINT2][int]\tNULL";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();


                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblSiteCollectionODB') BEGIN CREATE TABLE tblSiteCollectionODB (";
                strQuery += "[SPNAME_ID][int] IDENTITY (1, 1)  PRIMARY KEY,";
                strQuery += "[SCAN_ID][int],";
                strQuery += "[SPNAME][nvarchar] (255)\tNULL,";
                strQuery += "[TYPE][int]";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();


                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblParentPathODB') BEGIN CREATE TABLE tblParentPathODB (";
                strQuery += "[PATH_ID][bigint] NULL,";
                strQuery += "[SCAN_ID][int] ,";
                strQuery += "[CHECKSUM][int],";
                strQuery += "[SIZE][int],";
                strQuery += "[PATH][nvarchar] (4000)NULL,";
                strQuery += "[SCAN_DATETIME][datetime] ";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();


                // Column order matters here: SQLBulkInsertion maps source ordinals 1 to 20 onto
                // these columns by position and skips the identity column at ordinal 0.
                // RESERVEINT1 and RESERVEINT2 hold the depth and the path key that
                // sp_CreateTreeRelationTableODB reads.
                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblContainerODB') BEGIN CREATE TABLE tblContainerODB (";
                strQuery += "[CONTAINER_ID][int] IDENTITY(1,1) PRIMARY KEY,";
                strQuery += "[PARENT_ID][int] NULL,";
                strQuery += "[SCAN_TIME][datetime] NOT NULL,";
                strQuery += "[SPNAME_ID][int] NULL,";
                strQuery += "[PARENTPATH_ID][BIGINT] NULL,";
                strQuery += "[NAME][nvarchar] (600)\tNULL,";
                strQuery += "[SCAN_ID][int] NULL,";
                strQuery += "[LASTACCESSTIME][datetime] NULL,";
                strQuery += "[EVERYONE][smallint] NULL,";
                strQuery += "[Inherited][smallint] NULL,";
                strQuery += "[OWNER_ID][int] NULL,";
                strQuery += "[PERMISSION][INT],";
                strQuery += "[INHERITEDFROM][int] NULL,";
                strQuery += "[TYPE][int] NULL,";
                strQuery += "[RESERVE1][nvarchar] (1024)NULL,";
                strQuery += "[RESERVE2][nvarchar] (1024)NULL,";
                strQuery += "[RESERVE3][nvarchar] (1024)NULL,";
                strQuery += "[RESERVEMAX1][nvarchar] (max)NULL,";
                strQuery += "[RESERVEMAX2][nvarchar] (max)NULL,";
                strQuery += "[RESERVEINT1][int] NULL,";
                strQuery += "[RESERVEINT2][BIGINT] NULL";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();


                // Uses the same 21-column layout as tblContainerODB, with OBJECTSIZE in place of
                // TYPE at ordinal 13, so one set of ordinal mappings in SQLBulkInsertion fits both
                // tables.
                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblItemODB') BEGIN CREATE TABLE tblItemODB (";
                strQuery += "[SPITEM_ID][int] IDENTITY (1, 1)  PRIMARY KEY,";
                strQuery += "[PARENT_ID][int] NULL,";
                strQuery += "[SCAN_TIME][datetime],";
                strQuery += "[SPNAME_ID][int] NULL,";
                strQuery += "[PARENTPATH_ID][BIGINT] NULL,";
                strQuery += "[NAME][nvarchar] (600)\tNULL,";
                strQuery += "[SCAN_ID][int] NULL,";
                strQuery += "[LASTACCESSTIME][datetime] NULL,";
                strQuery += "[EVERYONE][smallint] NULL,";
                strQuery += "[Inherited][smallint] NULL,";
                strQuery += "[OWNER_ID][int] NULL,";
                strQuery += "[PERMISSION][INT] ,";
                strQuery += "[INHERITEDFROM][int] NULL,";
                strQuery += "[OBJECTSIZE][bigint] NULL,";
                strQuery += "[RESERVE1][nvarchar] (1024) NULL,";
                strQuery += "[RESERVE2][nvarchar] (1024) NULL,";
                strQuery += "[RESERVE3][nvarchar] (1024) NULL,";
                strQuery += "[RESERVEMAX1][nvarchar] (max) NULL,";
                strQuery += "[RESERVEMAX2][nvarchar] (max) NULL,";
                strQuery += "[RESERVEINT1][int] NULL,";
                strQuery += "[RESERVEINT2][BIGINT] NULL";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();


                // PATH_ID is the identity that sp_CreateTreeRelationTableODB copies into the next
                // depth's Parent_Id; Parent_table_Id holds the container key used to find
                // children.
                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblPathHierarchyODB') BEGIN CREATE TABLE tblPathHierarchyODB(";
                strQuery += "[PATH_ID][INT] IDENTITY(1,1) PRIMARY KEY,";
                strQuery += "[Parent_Id][BIGINT] NOT NULL,";
                strQuery += "[Scan_Id][int] NOT NULL,";
                strQuery += "[Name][nvarchar](260) NULL,";
                strQuery += "[TYPE][int] NOT NULL,";
                strQuery += "[Parent_table_Id][BIGINT] NOT NULL,";
                strQuery += "[SPNAME_ID][int] NOT NULL,";
                strQuery += "[Directory_Depth][int] NULL,";
                strQuery += "[SCAN_DATETIME][datetime] NULL";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();


                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblRoleDefinitionsODB') BEGIN CREATE TABLE tblRoleDefinitionsODB (";
                strQuery += "[PERM_ID] [int] IDENTITY (1, 1) PRIMARY KEY ,";
                strQuery += "[ID] bigint,";
                strQuery += "[NAME] [nvarchar] (1024) NULL,";
                strQuery += "[BASEPERMISSIONS] [nvarchar] (max)\tNULL,";
                strQuery += "[TYPE] [nvarchar] (1024)\tNULL,";
                strQuery += "[SCAN_ID][int],";
                strQuery += "[RESERVE1] [int],";
                strQuery += "[RESERVE2] [int]";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();

                strQuery = "IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'tblStrTotalPermODB') BEGIN CREATE TABLE tblStrTotalPermODB (";
                strQuery += "[StrTotalPerm_ID] [int] IDENTITY(1,1) NOT NULL,";
                strQuery += "[SCAN_ID] [int] NULL,";
                strQuery += "[StrTotalPerm] [nvarchar](max) NULL,";
                strQuery += "[SCAN_DATETIME] [datetime] NULL";
                strQuery += ") END";
                sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                sqlcom.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;

                WriteErrorLog(m_strErrMsg);
            }
        }


        /// <summary>
        /// function for executing query
        /// </summary>
        /// <param name="strQuery">
        /// the query that should be executed
        /// </param>
        /// <returns>
        /// true if query executed is sucessful
        /// else false
        /// </returns>
        
        public bool ExecuteAndRetrieveId(ref int iID, string strQuery)
        {
            // Runs the query with ExecuteScalar and takes the first column of the first row as the
            // ID. iID changes only on a non-null result, so callers should set it beforehand; when
            // there are no rows it keeps its old value. A NULL column comes back as DBNull, which
            // Convert.ToInt32 rejects, so that case ends in the catch and returns false. This path
            // takes no lock and uses the default command timeout.
            m_strErrMsg = "";

            try
            {
                SqlCommand sqlcom = new SqlCommand
                    (strQuery, m_SecuritySqlConnection);
                object obj = sqlcom.ExecuteScalar();

                if (obj != null)
                {
                    iID = Convert.ToInt32(obj);
                }
            }
            catch (Exception e)
            {
                m_strErrMsg = e.Message;

                WriteErrorLog(m_strErrMsg);

                return false;
            }

            return true;
        }
        /// <summary>
        /// Calls GetScanIDByNameExch with the three values as N'...' Unicode literals, each escaped
        /// by EscapeSqlLiteral. Returns 0 when the call fails or returns no row, because iScanId
        /// starts at 0 and is only overwritten when a result arrives.
        /// </summary>
        internal int GetScanIdExch(string strScanName, string strDateTimePermission, string strExchangeServer, CSqlDataBase objDatabase)
        {
            int iScanId = 0;
            try
            { 
            // Each literal ends with a space before its closing quote, so the procedure receives
            // "Scan1 " for "Scan1". SQL Server ignores trailing spaces when comparing strings with
            // =, so lookups by name still match.
            string strQuery = "EXECUTE [dbo].[GetScanIDByNameExch] N'" + EscapeSqlLiteral(strScanName) + " ', N'"+ EscapeSqlLiteral(strDateTimePermission) +" ', N'"+EscapeSqlLiteral(strExchangeServer)+" '";

            ExecuteAndRetrieveId(ref iScanId, strQuery);
        }
            catch (Exception ex)
            {
                m_strErrMsg = ex.Message;
            }
            return iScanId;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a '...' literal, for example it's
        /// becomes it''s; a null value becomes an empty string.
        /// </summary>
        private static string EscapeSqlLiteral(string strValue)
        {
            return strValue == null ? "" : strValue.Replace("'", "''");
        }

        /// <summary>
        /// creates a database
        /// </summary>
        /// <param name="strDatabaseName">
        /// the name of the database to create
        /// </param>
        /// <returns>
        /// true if database is successful
        /// else false
        /// </returns>
        internal bool CreateDatabase(string strDatabaseName)
        {

            m_strErrMsg = "";

            try
            {
                // Stored before anything runs, so the name is kept even if creation fails.
                m_strDatabaseName = strDatabaseName;
                // The name is quoted three ways for three contexts: as a '...' literal in the
                // existence check, as a "..." identifier with doubled double quotes in CREATE
                // DATABASE, and as a [...] identifier with doubled closing brackets in ALTER
                // DATABASE.
                string strQuery = "if not exists (select name from sysdatabases where name = '" + EscapeSqlLiteral(strDatabaseName) + "')";
                strQuery = strQuery + "BEGIN Create Database \"" + strDatabaseName.Replace("\"", "\"\"") + "\" COLLATE SQL_Latin1_General_CP1_CI_AS END";


                // ExecuteQuery reports failure through its return value and does not throw, so a
                // failed CREATE only shows up here when ChangeDatabase throws because the database
                // is missing.
                ExecuteQuery(strQuery);
                // Switches the shared connection so that table and procedure creation, and every
                // later query, run in this database.
                m_SecuritySqlConnection.ChangeDatabase(strDatabaseName);

                strQuery = "ALTER DATABASE ";
                strQuery += "[" + strDatabaseName.Replace("]", "]]") + "]";
                // AUTO_CLOSE OFF keeps the database open on the server after the last connection
                // leaves; a failure here is ignored because ExecuteQuery's result is not checked.
                strQuery += " SET AUTO_CLOSE OFF";

                ExecuteQuery(strQuery);
            }
            catch (Exception e)
            {
                // Uses the same mapping of unreachable-server errors as MakeSQLConnection, but
                // here nothing is written to the log.
                if (e.Message.Contains("provider: Named Pipes Provider, error: 40") ||
                    e.Message.Contains("provider: TCP Provider, error: 0"))
                    m_strErrMsg = "Unable to access SQL server.";
                else
                    m_strErrMsg = e.Message;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs a statement that returns no rows, such as DDL or DELETE. It returns false with the
        /// message in m_strErrMsg instead of throwing, so callers must check the result.
        /// </summary>
        public bool  ExecuteQuery(string strQuery)
        {
            SqlCommand sqlcom;
            m_strErrMsg = "";

            try
            {
             
                lock (lockThis)
                {
                    sqlcom = new SqlCommand(strQuery, m_SecuritySqlConnection);
                    // Uses m_nQueryTimeOut with no 60-second minimum; a value of 0 lets the
                    // command run without a time limit.
                    sqlcom.CommandTimeout = m_nQueryTimeOut;
                    sqlcom.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                m_strErrMsg = e.Message;

          
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes the shared connection. Any error, including a null connection when no connect
        /// ever built one, is appended to m_strErrMsg with a newline instead of replacing it.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                m_SecuritySqlConnection.Close();
            }
            catch (Exception exp)
            {
                m_strErrMsg = m_strErrMsg + exp.Message + "\n";
            }
        }

        /// <summary>
        /// Returns the file's length in megabytes, or 0 when the file is missing or cannot be read;
        /// for example 15,728,640 bytes / 1024 / 1024 = 15.0.
        /// </summary>
        public static double GetFileSizeInMB(string str_FilePath)
        {
            double dbFileSizeInMB = 0.00;
            try
            {
                FileInfo objFileinfo = new FileInfo(str_FilePath);
                long lngFileSize = objFileinfo.Length;

                //Convert the File Size in KB i.e == lngFileSize/1024
                //Convert the File Size in MB i.e == lngFileSize/1024/1024

                dbFileSizeInMB = (float)lngFileSize / 1024f / 1024f;
            }
            catch (Exception)
            {

            }


            return dbFileSizeInMB;
        }

        /// <summary>
        /// Appends one timestamped line to a fixed local log file. When the file is over 10 MB, for
        /// example 10.5, it is deleted and started fresh, so older entries are lost. Every failure,
        /// such as a missing folder, is swallowed, so logging never affects the caller.
        /// </summary>
        public static void WriteErrorLog(string errLog)
        {
            try
            {
                string errFile = @"C:\odbpermdbg\ErrLog.txt";

                //if file size is greater than 10 then delete and create new file
                if (File.Exists(errFile) && GetFileSizeInMB(errFile) > 10)
                {
                    File.Delete(errFile);
                }

                if (!File.Exists(errFile))
                {
                    // Dispose releases the handle from File.Create at once, so the StreamWriter
                    // below can open the same file.
                    File.Create(errFile).Dispose();
                }

                // Opened in append mode, so each call adds its line after the earlier ones.
                TextWriter tw = new StreamWriter(errFile, true);
                tw.WriteLine(DateTime.Now.ToString() + "   " + errLog);
                tw.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Bulk-copies every row of the DataTable into the named table, mapping each source column
        /// to the destination column at the same ordinal. The DataTable must therefore list its
        /// columns in the table's order, starting from the first. Returns false on any error
        /// without setting m_strErrMsg.
        /// </summary>
        public bool UpdateObjectDetails(DataTable objDtTable, int nColumnCount, string strTableName)
        {
            try
            {
                SqlBulkCopy sqlWrite = new SqlBulkCopy(m_SecuritySqlConnection);

                // Enforces a 60-second minimum: a query timeout of 0 or 30 gives 60, and 120 stays
                // 120.
                if (m_nQueryTimeOut < 60)
                    sqlWrite.BulkCopyTimeout = 60;
                else
                    sqlWrite.BulkCopyTimeout = m_nQueryTimeOut;

                for (int i = 0; i < objDtTable.Columns.Count; i++)
                {
                    sqlWrite.ColumnMappings.Add(i, i);
                }
                // Rows are sent to the server in batches of 10,000.
                sqlWrite.BatchSize = 10000;
                sqlWrite.DestinationTableName = strTableName;

                sqlWrite.WriteToServer(objDtTable);
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Bulk-copies files into tblItemODB and then folders into tblContainerODB using one
        /// SqlBulkCopy. The success flags are only ever set to true, so callers must set them to
        /// false beforehand. If the file copy throws, the folder copy is skipped and both flags
        /// keep their incoming values. A null table is skipped.
        /// </summary>
        public void SQLBulkInsertion(DataTable objFolderTable, DataTable objFileTable, ref bool bFileTableSuccess, ref bool bFolderTableSuccess)
        {
            try
            {

                SqlBulkCopy sqlWrite = new SqlBulkCopy(m_SecuritySqlConnection);

                if (m_nQueryTimeOut < 60)
                    sqlWrite.BulkCopyTimeout = 60;
                else
                    sqlWrite.BulkCopyTimeout = m_nQueryTimeOut;


                // Ordinals 1 to 20 map to the same positions and ordinal 0 is left out, so the
                // server assigns the identity column (CONTAINER_ID or SPITEM_ID) and source column
                // 0 is ignored. Each source table needs at least 21 columns in the destination's
                // order.
                sqlWrite.ColumnMappings.Add(1, 1);
                sqlWrite.ColumnMappings.Add(2, 2);
                sqlWrite.ColumnMappings.Add(3, 3);
                sqlWrite.ColumnMappings.Add(4, 4);
                sqlWrite.ColumnMappings.Add(5, 5);
                sqlWrite.ColumnMappings.Add(6, 6);
                sqlWrite.ColumnMappings.Add(7, 7);
                sqlWrite.ColumnMappings.Add(8, 8);
                sqlWrite.ColumnMappings.Add(9, 9);
                sqlWrite.ColumnMappings.Add(10, 10);
                sqlWrite.ColumnMappings.Add(11, 11);
                sqlWrite.ColumnMappings.Add(12, 12);
                sqlWrite.ColumnMappings.Add(13, 13);
                sqlWrite.ColumnMappings.Add(14, 14);
                sqlWrite.ColumnMappings.Add(15, 15);
                sqlWrite.ColumnMappings.Add(16, 16);
                sqlWrite.ColumnMappings.Add(17, 17);
                sqlWrite.ColumnMappings.Add(18, 18);
                sqlWrite.ColumnMappings.Add(19, 19);
                sqlWrite.ColumnMappings.Add(20, 20);

                if (objFileTable != null)
                {
                    sqlWrite.DestinationTableName = "tblItemODB";
                    sqlWrite.WriteToServer(objFileTable);
                    bFileTableSuccess = true;
                }

                if (objFolderTable != null)
                {
                    sqlWrite.DestinationTableName = "tblContainerODB";
                    sqlWrite.WriteToServer(objFolderTable);
                    bFolderTableSuccess = true;
                }
            }
            catch (Exception)
            {
            }

           
        }

        /// <summary>
        /// Deletes a scan's item and container rows whose SCAN_TIME differs from the given time,
        /// leaving only rows from that run. SCAN_ID is passed as a quoted string and compared
        /// against the int column. The second delete runs even if the first fails. Because
        /// ExecuteQuery clears m_strErrMsg at its start, only the second statement's outcome
        /// remains in the field.
        /// </summary>
        internal void CleanOldRecords(string strScanID, string strScanTime)
        {
            string strQuery = "delete from tblItemODB where SCAN_ID = ";
            strQuery = strQuery + "'" + EscapeSqlLiteral(strScanID) + "' and SCAN_TIME <> '" + EscapeSqlLiteral(strScanTime) + "'";
            ExecuteQuery(strQuery);

            strQuery = "delete from tblContainerODB where  SCAN_ID = ";
            strQuery = strQuery + "'" + EscapeSqlLiteral(strScanID) + "' and SCAN_TIME <> '" + EscapeSqlLiteral(strScanTime) + "'";
            ExecuteQuery(strQuery);
        }
    }
}
