// Example: prepares the scan database ScanExample on the server named (127.0.0.1,14330 for the stand-in),
// gets IDs, bulk-writes scanned folders and files, cleans the previous scan's records and reads the counts back.
using System.Data;
using ODBPerm;

// A first command-line argument replaces the whole server string, host and port together; with
// none, the connection goes to port 14330 on the loopback address.
string strServer = args.Length > 0 ? args[0] : "127.0.0.1,14330";
// The two stamps are one day apart: rows built with strOldScanTime stand for the previous scan's
// records and rows built with strScanTime for the current scan.
const string strScanTime = "2026-12-14 10:00:00", strOldScanTime = "2026-12-13 10:00:00";

var objDb = new CSqlDataBase("ScanExample", strServer, "sa", "example", false, 30, 30);
// When the database could not be prepared, the text in m_strErrMsg is printed and the program
// exits with code 1 before any other call is made.
if (!objDb.IsOpen())
{
    Console.WriteLine("Could not prepare ScanExample: " + objDb.m_strErrMsg);
    return 1;
}

int iScanId = objDb.GetScanIdExch("Example scan", strScanTime, "fileserver01", objDb);
// The arguments are the same as on the line before, and both IDs are printed side by side so the
// output shows what a repeated request returns.
int iScanIdAgain = objDb.GetScanIdExch("Example scan", strScanTime, "fileserver01", objDb);
int iDcId = 0;
objDb.ExecuteAndRetrieveId(ref iDcId, "EXEC sp_GetDCIDByNameODB N'corp.example', N'dc01'");
Console.WriteLine($"scan ID: {iScanId}, again: {iScanIdAgain}; domain controller ID: {iDcId}");

// columns 1 to 20 of tblContainerODB and tblItemODB: SCAN_TIME is column 2, NAME 5, SCAN_ID 6
DataTable Scanned(params (string strName, string strTime)[] objects)
{
    // Indexes c0 to c20 give 21 columns, so row[2], row[5] and row[6] fall on the column numbers
    // named above; every other field of a row stays DBNull.
    var table = new DataTable();
    for (int i = 0; i <= 20; i++)
        table.Columns.Add("c" + i, typeof(object));
    foreach (var (strName, strTime) in objects)
    {
        var row = table.NewRow();
        row[2] = DateTime.Parse(strTime);
        row[5] = strName;
        // iScanId is captured from the top-level code and already holds the first scan ID when
        // Scanned runs, so every row of both tables carries that ID.
        row[6] = iScanId;
        table.Rows.Add(row);
    }
    return table;
}

bool bFiles = false, bFolders = false;
// Two folder rows and three file rows are passed; in each table exactly one row carries
// strOldScanTime and the rest carry strScanTime.
objDb.SQLBulkInsertion(Scanned((@"\\fileserver01\share", strOldScanTime), (@"\\fileserver01\share\docs", strScanTime)),
                       Scanned((@"\\fileserver01\share\old.txt", strOldScanTime), (@"\\fileserver01\share\docs\a.txt", strScanTime), (@"\\fileserver01\share\docs\b.txt", strScanTime)),
                       ref bFiles, ref bFolders);
int iFolders = 0, iFiles = 0;
// The COUNT(*) result is read into an int through the same ref call that fetched the domain
// controller ID.
objDb.ExecuteAndRetrieveId(ref iFolders, "SELECT COUNT(*) FROM tblContainerODB");
objDb.ExecuteAndRetrieveId(ref iFiles, "SELECT COUNT(*) FROM tblItemODB");
Console.WriteLine($"bulk-written: folders {bFolders}, files {bFiles}; rows: {iFolders} folders, {iFiles} files");

// The scan ID is passed as a string with the current scan time; only the rows built with
// strOldScanTime have a different time.
objDb.CleanOldRecords(iScanId.ToString(), strScanTime);
objDb.ExecuteAndRetrieveId(ref iFolders, "SELECT COUNT(*) FROM tblContainerODB");
objDb.ExecuteAndRetrieveId(ref iFiles, "SELECT COUNT(*) FROM tblItemODB");
Console.WriteLine($"after cleaning the old records: {iFolders} folders, {iFiles} files");

objDb.CloseConnection();
// This runs after CloseConnection, so the last line shows what IsOpen reports once the connection
// is closed.
Console.WriteLine("connection open: " + objDb.IsOpen());
return 0;
