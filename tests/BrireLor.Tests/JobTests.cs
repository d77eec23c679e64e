using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BrireLor;
using Xunit;

namespace BrireLor.Tests
{
    // Starts the SQL stand-in once, with one catalog per case: db/schema.sql, data.sql and the case's change.
    public class Servers : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "brirelor-" + Guid.NewGuid().ToString("N"));
        readonly Process sql;

        public Servers()
        {
            Directory.CreateDirectory(Folder);
            string schema = Path.Combine(Root, "db", "schema.sql");
            string data = Path.Combine(Root, "tests", "BrireLor.Tests", "data.sql");
            // MySecureAdminDB gets only its own script, not schema.sql or data.sql.
            string args = "MySecureAdminDB=" + Path.Combine(Root, "db", "MySecureAdminDB.sql");
            // Dates are counted back from today, and datepart(dw) runs from Sunday 1 to Saturday
            // 7. On a Wednesday the Weekly fill is 4 + 5 = 9 days back, and the Full range runs
            // from 25 to 18 days back. Refused adds nothing to the common data.
            string[][] catalogs =
            {
                new[] { "Weekly", "insert into RX_Process(RxStatus, InsurancePlanId, Fill_Date, IqviaUpload) values(1, 0, dateadd(day, -(datepart(dw, getdate()) % 7) - 5, getdate()), 0);" },
                new[] { "Refused", "" },
                new[] { "NoLogin", "update Iqvia_setting set SFTPLogin='';" },
                new[] { "Offline", "update Iqvia_setting set IsLive=0;" },
                new[] { "Full", "update RX_Pharmacy set IqviaFullUpload=1, IqviaFullUploadStartDate=dateadd(day, -(datepart(dw, getdate()) % 7) - 21, getdate()), IqviaFullUploadEndDate=dateadd(day, -(datepart(dw, getdate()) % 7) - 14, getdate());" },
            };
            foreach (string[] catalog in catalogs)
            {
                args += " " + catalog[0] + "=" + schema + " " + catalog[0] + "=" + data;
                if (catalog[1] != "")
                {
                    File.WriteAllText(Path.Combine(Folder, catalog[0] + ".sql"), catalog[1]);
                    args += " " + catalog[0] + "=" + catalog[0] + ".sql";
                }
            }
            sql = Start("dotnet", "run --project " + Path.Combine(Root, "stubs", "SqlServer") + " -- " + args, Folder);
            WaitForPort(1433, sql, 300);
        }

        public void Dispose()
        {
            // SIGTERM by process id, so that dotnet run stops the stand-in it started
            Process.Start("kill", sql.Id.ToString()).WaitForExit();
            sql.WaitForExit(10000);
            Directory.Delete(Folder, true);
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the first folder that holds stubs. At the
            // file-system root GetDirectoryName gives null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static Process Start(string file, string args, string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            Process process = Process.Start(info);
            // The empty handlers and the async reads drain both redirected pipes, so a child that
            // writes a lot of output does not block on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static void WaitForPort(int port, Process process, int seconds)
        {
            // Tries four times a second: 300 seconds is 1200 attempts 250 ms apart. It fails at
            // once if the process has already exited.
            for (int i = 0; i < seconds * 4; i++)
            {
                Assert.False(process.HasExited, "server ended at start");
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(250);
                }
            }
            Assert.Fail("no server on port " + port);
        }
    }

    public class JobTests : IClassFixture<Servers>
    {
        readonly Servers servers;

        public JobTests(Servers servers)
        {
            this.servers = servers;
        }

        // Runs the program as the scheduled task does, in a folder of its own; an FTP server with the
        // settings' login takes the upload when ftpPassword is given.
        string Run(string catalog, string ftpPassword)
        {
            string work = Path.Combine(servers.Folder, "run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(work, "ftp", "inbox"));
            if (catalog != null)
                File.WriteAllText(Path.Combine(work, @"c:\belmerix\dbconfig.txt"), "DBConfig=" + Connection(catalog) + "\n");
            Process ftp = null;
            if (ftpPassword != null)
            {
                // pyftpdlib serves work/ftp with write access for user iqvia. Refused passes a
                // password other than the secret used by the other upload cases, and its test
                // expects the upload to be refused.
                ftp = Servers.Start("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 21 -w -d ftp -u iqvia -P " + ftpPassword, work);
                Servers.WaitForPort(21, ftp, 30);
            }
            try
            {
                // The built exe runs under mono with work as its working folder and gets two
                // minutes to exit.
                Process program = Servers.Start("mono", "\"" + Path.Combine(Servers.Root, "src", "bin", "Debug", "net48", "BrireLor.exe") + "\"", work);
                Assert.True(program.WaitForExit(120000), "program did not end");
            }
            finally
            {
                // The FTP server is stopped even when the program times out, which frees port 21
                // for the next run.
                if (ftp != null)
                {
                    ftp.Kill();
                    ftp.WaitForExit();
                }
            }
            return work;
        }

        static string Connection(string catalog)
        {
            return "Data Source=127.0.0.1;Initial Catalog=" + catalog + ";user=sa;password=x";
        }

        static string[] Column(string catalog, string sql)
        {
            return DB.GetData(sql, Connection(catalog)).Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();
        }

        // The fields at the given start and length pairs, joined by |
        static string At(string line, params int[] fields)
        {
            // Numbers are taken in start and length pairs, so At(line, 0, 7, 27, 15) is
            // line.Substring(0, 7) + "|" + line.Substring(27, 15). An odd last number is ignored,
            // and a field past the end of the line throws.
            return string.Join("|", Enumerable.Range(0, fields.Length / 2).Select(i => line.Substring(fields[2 * i], fields[2 * i + 1])));
        }

        static string[] Uploaded(string work)
        {
            return Directory.GetFiles(Path.Combine(work, "ftp", "inbox"));
        }

        [Fact]
        public void WeeklyExportUploadsLastWeeksFillsAndMarksThem()
        {
            string work = Run("Weekly", "secret");

            string file = Assert.Single(Uploaded(work));
            // Lines end in CRLF, and RemoveEmptyEntries drops the empty piece after the final line
            // ending.
            string[] lines = File.ReadAllText(file).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.All(lines, l => Assert.Equal(lines[0].Length, l.Length));
            string claim = lines[0], reversal = lines[1], cash = lines[2];

            // NCPDP, Rx number, drug name, quantity, cost, receiver NPI, gender, transaction code
            Assert.Equal("1234567|100001         |Amoxicillin 500 mg capsule e|0000030000|00001999|1111111111|1|D", At(cash, 0, 7, 27, 15, 79, 28, 147, 10, 160, 8, 387, 10, 403, 1, 426, 1));
            // NCPDP, Rx number, ingredient cost submitted and paid, patient pay, total paid, basis of cost and of reimbursement, BIN, receiver NPI, gender, transaction code and PCN
            Assert.Equal("7654321|000123456      |00001250|00001200|00000500|00001700|0103|610014|2222222222|2|DMEDDPRIME ", At(claim, 0, 7, 27, 15, 160, 8, 168, 8, 200, 8, 208, 8, 216, 4, 282, 6, 387, 10, 403, 1, 426, 11));
            Assert.Equal("00001700|RMEDDPRIME ", At(reversal, 208, 8, 426, 11));

            // the fill with no written date has no line, so it stays unmarked and its error is logged
            Assert.Equal(new[] { "1", "1", "0", "0" }, Column("Weekly", "select IqviaUpload from RX_Process order by RecordID"));
            Assert.Contains("CreateIqviaFile : Rx 4 : ", File.ReadAllText(Path.Combine(work, "ErrorLog.txt")));
            Assert.Contains("Total 2 Rx# uploaded to Iqvia Server Successfully.", Column("Weekly", "select Description from Rx_DailyActivityLog"));
            // The uploaded file's name must also be recorded in the IqviaFileUpload table of
            // MySecureAdminDB.
            Assert.Contains(Path.GetFileName(file), Column("MySecureAdminDB", "select FileName from IqviaFileUpload"));
        }

        [Fact]
        public void SettingsThatRefuseTheRunSendNothing()
        {
            string work = Run("NoLogin", null);
            Assert.Contains("Invalid SFTP Login.", File.ReadAllText(Path.Combine(work, "ErrorLog.txt")));
            // Like the config file, c:\Iqvia is a literal name inside work, and the test expects
            // the program not to create it.
            Assert.False(Directory.Exists(Path.Combine(work, @"c:\Iqvia")));
            Assert.DoesNotContain("1", Column("NoLogin", "select IqviaUpload from RX_Process"));

            work = Run("Offline", null);
            Assert.False(Directory.Exists(Path.Combine(work, @"c:\Iqvia")));
            Assert.DoesNotContain("1", Column("Offline", "select IqviaUpload from RX_Process"));

            // With no catalog no dbconfig.txt is written, so ClsConfig.ConfigReadFile finds no
            // file.
            work = Run(null, null);
            Assert.Contains(@"Missing config file : c:\belmerix\dbconfig.txt", File.ReadAllText(Path.Combine(work, "ErrorLog.txt")));
        }

        [Fact]
        public void RefusedUploadLeavesFillsUnmarkedAndLogsTheError()
        {
            string work = Run("Refused", "wrong");

            Assert.Empty(Uploaded(work));
            Assert.DoesNotContain("1", Column("Refused", "select IqviaUpload from RX_Process"));
            Assert.Contains(Column("Refused", "select Description from Rx_DailyActivityLog"), d => d.StartsWith("Iqvia File Upload Failed....Error : "));
        }

        [Fact]
        public void FullUploadSendsTheFillsOfItsRange()
        {
            string work = Run("Full", "secret");

            string[] lines = File.ReadAllText(Assert.Single(Uploaded(work))).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // The single line must carry Rx number 100003 at columns 27 to 41, and only the third
            // row by RecordID may be marked.
            Assert.Equal("100003", Assert.Single(lines).Substring(27, 15).Trim());
            Assert.Equal(new[] { "0", "0", "1" }, Column("Full", "select IqviaUpload from RX_Process order by RecordID"));
        }
    }
}
