using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ODBPerm;
using SqlServerStandIn;
using Xunit;

// the error log is one file for the whole run
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests;

// What CSqlDataBase does, from preparing the database to cleaning old records, against the SQL Server stand-in started in this process.
public class JobTests
{
    static readonly string s_strServer = "127.0.0.1," + new TdsServer().Start(0);
    /// <summary>
    /// Now and Old are one day apart; the cleanup test relies on Old being a scan time other than
    /// Now.
    /// </summary>
    const string Now = "2026-12-14 10:00:00", Old = "2026-12-13 10:00:00", LogFile = @"C:\odbpermdbg\ErrLog.txt";

    /// <summary>
    /// Opens or creates the named database and fails the test at once if the connection did not
    /// open or left any error text. Calling it twice with the same name keeps the existing data, as
    /// the first test checks.
    /// </summary>
    static CSqlDataBase Prepare(string strDatabase)
    {
        var objDb = new CSqlDataBase(strDatabase, s_strServer, "sa", "secret", false, 30, 30);
        Assert.True(objDb.IsOpen(), objDb.m_strErrMsg);
        Assert.Equal("", objDb.m_strErrMsg);
        return objDb;
    }

    /// <summary>
    /// Runs a query through ExecuteAndRetrieveId and returns the integer it yields, so the same
    /// helper reads ids from procedures and counts from COUNT(*) queries; on failure the assertion
    /// shows m_strErrMsg.
    /// </summary>
    static int Id(CSqlDataBase objDb, string strQuery)
    {
        int iId = 0;
        Assert.True(objDb.ExecuteAndRetrieveId(ref iId, strQuery), objDb.m_strErrMsg);
        return iId;
    }

    // rows of tblContainerODB or tblItemODB: SCAN_TIME is column 2, NAME 5, SCAN_ID 6
    static DataTable Scanned(params (int iScanId, string strTime, string strName)[] rows)
    {
        // Makes 21 untyped columns so the indexes 2, 5 and 6 exist; every column left unset stays
        // DBNull in each row.
        var table = new DataTable();
        for (int i = 0; i <= 20; i++)
            table.Columns.Add("c" + i, typeof(object));
        foreach (var (iScanId, strTime, strName) in rows)
        {
            var row = table.NewRow();
            row[2] = DateTime.Parse(strTime);
            row[5] = strName;
            row[6] = iScanId;
            table.Rows.Add(row);
        }
        return table;
    }

    [Fact]
    public void PrepareCreatesTheDatabaseTablesAndProceduresAndCanRunAgain()
    {
        var objDb = Prepare("PrepareJob");
        // 13 is the number of tables a fresh preparation must leave in the database.
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM sysdatabases WHERE name = 'PrepareJob'"));
        Assert.Equal(13, Id(objDb, "SELECT COUNT(*) FROM sys.tables"));
        int iScanId = Id(objDb, "EXEC sp_GetScanIDByNameODB N'Scan A', '2026-12-14 10:00:00', N'srv', 1");

        // A second Prepare on the same database must keep existing rows, so the scan id read
        // before is returned again.
        var objAgain = Prepare("PrepareJob");
        Assert.Equal(iScanId, Id(objAgain, "EXEC sp_GetScanIDByNameODB N'Scan A', '2026-12-14 10:00:00', N'srv', 1"));
    }

    [Fact]
    public void ServerConnectionOpensAndCloses()
    {
        var objDb = new CSqlDataBase(s_strServer, "sa", "secret", false);
        Assert.True(objDb.IsOpen(), objDb.m_strErrMsg);
        objDb.CloseConnection();
        Assert.False(objDb.IsOpen());
    }

    [Fact]
    public void ExecuteQueryReportsTheServersError()
    {
        var objDb = Prepare("QueryJob");
        Assert.True(objDb.ExecuteQuery("DELETE FROM tblItemODB WHERE SCAN_ID = 1"));
        // The server's message for the bad table is copied verbatim into m_strErrMsg.
        Assert.False(objDb.ExecuteQuery("DELETE FROM tblMissingODB WHERE SCAN_ID = 1"));
        Assert.Equal("Invalid object name 'tblMissingODB'.", objDb.m_strErrMsg);
    }

    [Theory]
    [InlineData("EXEC sp_GetScanIDByNameODB N'Scan A', '2026-12-14 10:00:00', N'srv', 1", "EXEC sp_GetScanIDByNameODB N'Scan B', '2026-12-14 10:00:00', N'srv', 1", null)]
    [InlineData("EXEC sp_GetDCIDByNameODB N'corp.a', N'dc1'", "EXEC sp_GetDCIDByNameODB N'corp.a', N'dc2'", null)]
    [InlineData("EXEC sp_GetSiteCollectionIDODB 1, N'Site A', 1", "EXEC sp_GetSiteCollectionIDODB 1, N'Site B', 1", null)]
    [InlineData("EXEC sp_GetOwnerIDByNameODB 1, N'CORP\\alice', 1", "EXEC sp_GetOwnerIDByNameODB 1, N'CORP\\bob', 1", null)]
    [InlineData("EXEC sp_GetRoleDefIDODB N'1073741826', N'Read', N'ViewListItems', N'Reader', 1", "EXEC sp_GetRoleDefIDODB N'1073741827', N'Edit', N'EditListItems', N'Editor', 1", "EXEC sp_GetRoleDefIDByNameODB N'Read', 1")]
    [InlineData("EXEC sp_GetUserGroupSPIDODB '2026-12-14 10:00:00', N'CORP\\alice', 1, N'S-1-5-21-1', N'', N'Users', 1", "EXEC sp_GetUserGroupSPIDODB '2026-12-14 10:00:00', N'CORP\\bob', 1, N'S-1-5-21-2', N'', N'Users', 1", "EXEC sp_GetUserGroupSPIDByNameODB N'CORP\\alice', 1")]
    [InlineData("EXEC sp_GetTotalPermisionIdODB N'alice:Read', 1, '2026-12-14 10:00:00'", "EXEC sp_GetTotalPermisionIdODB N'bob:Read', 1, '2026-12-14 10:00:00'", null)]
    public void IdProceduresGiveTheSameIdForTheSameName(string strFirst, string strOther, string? strLookup)
    {
        // All rows of this theory share the database "IdJob", so ids left by earlier rows remain;
        // the checks compare ids with each other rather than with fixed numbers, so the order of
        // rows does not matter.
        var objDb = Prepare("IdJob");
        int iFirst = Id(objDb, strFirst);
        Assert.NotEqual(0, iFirst);
        Assert.Equal(iFirst, Id(objDb, strFirst));
        Assert.NotEqual(iFirst, Id(objDb, strOther));
        // Rows with a lookup procedure check that finding by name alone returns the id the
        // creating call gave.
        if (strLookup != null)
            Assert.Equal(iFirst, Id(objDb, strLookup));
    }

    [Fact]
    public void UpdatingProceduresChangeOnlyTheRowTheyFound()
    {
        var objDb = Prepare("UpdateRule");
        int iSiteA = Id(objDb, "EXEC sp_GetSiteCollectionIDODB 1, N'Site A', 1");
        int iSiteB = Id(objDb, "EXEC sp_GetSiteCollectionIDODB 1, N'Site B', 1");
        // Calling again for Site A with 2 as the last argument still finds the Site A row, so that
        // argument is not part of what identifies the row.
        Assert.Equal(iSiteA, Id(objDb, "EXEC sp_GetSiteCollectionIDODB 1, N'Site A', 2"));
        Assert.Equal(iSiteB, Id(objDb, "EXEC sp_GetSiteCollectionIDODB 1, N'Site B', 1"));

        int iScanX = Id(objDb, "EXEC sp_GetScanIDByNameODB N'Scan X', '2026-12-13 10:00:00', N'srvX', 1");
        Id(objDb, "EXEC sp_GetScanIDByNameODB N'Scan Y', '2026-12-13 10:00:00', N'srvY', 1");
        // Scan X is found by its name despite the new time and servers, and only its SPSERVERS
        // changes: one row now has srvX2 while Scan Y keeps srvY.
        Assert.Equal(iScanX, Id(objDb, "EXEC sp_GetScanIDByNameODB N'Scan X', '2026-12-14 10:00:00', N'srvX2', 1"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblScanODB WHERE SPSERVERS = N'srvX2'"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblScanODB WHERE SPSERVERS = N'srvY'"));
    }

    [Fact]
    public void AFailedRetrievalLeavesTheIdAndSetsTheMessage()
    {
        var objDb = Prepare("IdErrorRule");
        // 42 is a marker value: the call below leaves out parameters, so it must fail and leave 42
        // untouched.
        int iId = 42;
        Assert.False(objDb.ExecuteAndRetrieveId(ref iId, "EXEC sp_GetScanIDByNameODB N'Scan A'"));
        Assert.Equal(42, iId);
        Assert.Contains("expects parameter '@DC_ID'", objDb.m_strErrMsg);
    }

    [Fact]
    public void ExchangeScanIdIsStablePerName()
    {
        var objDb = Prepare("ExchangeJob");
        // The connection object is passed to itself as the last argument.
        int iScanId = objDb.GetScanIdExch("Mailbox scan", Now, "exch01", objDb);
        Assert.NotEqual(0, iScanId);
        // Same scan name with a different time and server gives the same id.
        Assert.Equal(iScanId, objDb.GetScanIdExch("Mailbox scan", Old, "exch02", objDb));
        Assert.NotEqual(iScanId, objDb.GetScanIdExch("Public folder scan", Now, "exch01", objDb));
    }

    [Fact]
    public void UpdateObjectDetailsWritesRowsAndLeavesTheIdentityToTheServer()
    {
        var objDb = Prepare("BulkTableJob");
        var table = new DataTable();
        foreach (var strColumn in new[] { "SPNAME_ID", "SCAN_ID", "SPNAME", "TYPE" })
            table.Columns.Add(strColumn, typeof(object));
        // The SPNAME_ID values 99 and 98 are written but ignored; in this fresh database the
        // server numbers the rows itself, so Site B gets id 2.
        table.Rows.Add(99, 5, "Site A", 1);
        table.Rows.Add(98, 5, "Site B", 1);

        // 4 matches the table's column count.
        Assert.True(objDb.UpdateObjectDetails(table, 4, "tblSiteCollectionODB"));
        Assert.Equal(2, Id(objDb, "SELECT COUNT(*) FROM tblSiteCollectionODB WHERE SCAN_ID = 5"));
        Assert.Equal(2, Id(objDb, "EXEC sp_GetSiteCollectionIDODB 5, N'Site B', 1"));
        // Writing to a table that does not exist returns false instead of throwing.
        Assert.False(objDb.UpdateObjectDetails(table, 4, "tblMissingODB"));
    }

    [Fact]
    public void SQLBulkInsertionWritesFoldersAndFiles()
    {
        var objDb = Prepare("BulkScanJob");
        bool bFiles = false, bFolders = false;
        // The first table goes to tblContainerODB and sets bFolders; the second goes to tblItemODB
        // and sets bFiles.
        objDb.SQLBulkInsertion(Scanned((1, Now, "share"), (1, Now, "docs")), Scanned((1, Now, "a.txt"), (1, Now, "b.txt"), (1, Now, "c.txt")), ref bFiles, ref bFolders);
        Assert.True(bFiles && bFolders);
        Assert.Equal(2, Id(objDb, "SELECT COUNT(*) FROM tblContainerODB WHERE SCAN_ID = 1"));
        Assert.Equal(3, Id(objDb, "SELECT COUNT(*) FROM tblItemODB WHERE SCAN_TIME = '2026-12-14 10:00:00'"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblItemODB WHERE NAME = N'b.txt'"));
    }

    [Fact]
    public void SQLBulkInsertionSkipsANullTable()
    {
        var objDb = Prepare("BulkNullRule");
        bool bFiles = false, bFolders = false;
        // With a null container table only the items are written, and bFolders stays false.
        objDb.SQLBulkInsertion(null, Scanned((1, Now, "a.txt")), ref bFiles, ref bFolders);
        Assert.True(bFiles);
        Assert.False(bFolders);
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblItemODB"));
        Assert.Equal(0, Id(objDb, "SELECT COUNT(*) FROM tblContainerODB"));
    }

    [Fact]
    public void CleanOldRecordsKeepsTheCurrentScanTimeAndOtherScans()
    {
        var objDb = Prepare("CleanJob");
        bool bFiles = false, bFolders = false;
        // Scan 1 has containers at Old and Now plus items at Old and Now; scan 2 has one container
        // at Old.
        objDb.SQLBulkInsertion(Scanned((1, Old, "old"), (1, Now, "current"), (2, Old, "other")), Scanned((1, Old, "old.txt"), (1, Now, "current.txt")), ref bFiles, ref bFolders);
        // Removes scan 1 rows whose time is not Now: "old" and "old.txt" go, while "current",
        // "current.txt" and scan 2's "other" stay, leaving 2 containers and 1 item.
        objDb.CleanOldRecords("1", Now);
        Assert.Equal(2, Id(objDb, "SELECT COUNT(*) FROM tblContainerODB"));
        Assert.Equal(0, Id(objDb, "SELECT COUNT(*) FROM tblContainerODB WHERE NAME = N'old'"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblItemODB WHERE NAME = N'current.txt'"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblItemODB"));
    }

    [Fact]
    public void DeleteDatasetRemovesOneScanAndItsUnusedDomainController()
    {
        var objDb = Prepare("DeleteJob");
        // In a fresh database the ids start at 1, so Scan A is tied to DC 1 and Scan B to DC 2.
        Assert.Equal(1, Id(objDb, "EXEC sp_GetDCIDByNameODB N'corp.a', N'dc1'"));
        Assert.Equal(2, Id(objDb, "EXEC sp_GetDCIDByNameODB N'corp.b', N'dc2'"));
        Assert.Equal(1, Id(objDb, "EXEC sp_GetScanIDByNameODB N'Scan A', '2026-12-14 10:00:00', N'srv', 1"));
        Assert.Equal(2, Id(objDb, "EXEC sp_GetScanIDByNameODB N'Scan B', '2026-12-14 10:00:00', N'srv', 2"));
        Id(objDb, "EXEC sp_GetSiteCollectionIDODB 1, N'Site A', 1");
        Id(objDb, "EXEC sp_GetSiteCollectionIDODB 2, N'Site B', 1");
        bool bFiles = false, bFolders = false;
        objDb.SQLBulkInsertion(null, Scanned((1, Now, "a.txt"), (2, Now, "b.txt")), ref bFiles, ref bFolders);

        // Deleting Scan A must also remove its site collection, its item, and DC 1, which no
        // remaining scan uses, while everything under Scan B and DC 2 stays.
        Assert.True(objDb.ExecuteQuery("EXEC sp_DeleteDatasetODB N'Scan A'"), objDb.m_strErrMsg);
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblScanODB WHERE SCAN_NAME = N'Scan B'"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblScanODB"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblSiteCollectionODB"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblItemODB WHERE NAME = N'b.txt'"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblItemODB"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblDCInfoODB WHERE DC_ID = 2"));
        Assert.Equal(1, Id(objDb, "SELECT COUNT(*) FROM tblDCInfoODB"));
    }

    [Fact]
    public void AFailedConnectionIsLoggedWithTheConnectionStringMasked()
    {
        // a server that drops each connection at once
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A background thread, so its endless accept loop does not keep the test process alive
        // after the run.
        new Thread(() => { while (true) listener.AcceptTcpClient().Close(); }) { IsBackground = true }.Start();
        string strServer = "127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port;

        // The four-argument constructor fails here because every connection is dropped as soon as
        // it is accepted.
        var objDb = new CSqlDataBase(strServer, "sa", "secret", false);
        Assert.False(objDb.IsOpen());
        Assert.Equal("Unable to access SQL server.", objDb.m_strErrMsg);
        string strLog = File.ReadAllText(LogFile);
        // The logged connection string shows the password as ****, and its timeout is 60.
        Assert.Contains($"Data Source={strServer};User ID=sa;Password=****;Connect Timeout=60", strLog);
        Assert.DoesNotContain("secret", strLog);
        // The last entry ends with three spaces before the message, so the failure is the most
        // recent line in the log.
        Assert.EndsWith("   Unable to access SQL server." + Environment.NewLine, strLog);
    }

    [Fact]
    public void TheErrorLogStartsAnewPastTenMegabytes()
    {
        // 11 MB of zeros pushes the log past its 10 MB limit, so the next write must replace the
        // file rather than append.
        File.WriteAllBytes(LogFile, new byte[11 * 1024 * 1024]);
        CSqlDataBase.WriteErrorLog("after the restart");
        // Only the new entry remains: a line that starts with a digit, ends its stamp with a
        // digit, then has three spaces and the message.
        Assert.Matches(new Regex(@"^\d.*\d   after the restart\r?\n$"), File.ReadAllText(LogFile));
        // A missing file counts as 0 MB rather than throwing.
        Assert.Equal(0, CSqlDataBase.GetFileSizeInMB("missing.txt"));
    }

    [Fact]
    public void TreeProceduresAreCreated()
    {
        var objDb = Prepare("TreeJob");
        // Creating these procedures again fails with "already an object", which shows that Prepare
        // created them.
        Assert.False(objDb.ExecuteQuery("CREATE PROCEDURE [dbo].[sp_CreateTreeRelationTableODB] (@scanId int) AS BEGIN SET NOCOUNT ON END"));
        Assert.Equal("There is already an object named 'sp_CreateTreeRelationTableODB' in the database.", objDb.m_strErrMsg);
        Assert.False(objDb.ExecuteQuery("CREATE PROCEDURE [dbo].[sp_GenerateTreeViewODB] (@DBName nvarchar(100)) AS BEGIN SET NOCOUNT ON END"));
        Assert.Equal("There is already an object named 'sp_GenerateTreeViewODB' in the database.", objDb.m_strErrMsg);
    }
}
