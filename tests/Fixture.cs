using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using SendXML;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SendXML.Tests
{
    [CollectionDefinition("SendXML")]
    public class SendXMLCollection : ICollectionFixture<Fixture>
    {
    }

    /// <summary>
    /// A stand-in on a free loopback port, the three folders and log.mdb in a temporary folder,
    /// the settings that Form1_Load would read pointed at them, and one Form1 whose handlers the
    /// tests call. SendXML.exe itself is started by Start.
    /// </summary>
    public class Fixture : IDisposable
    {
        public const string User = "79001benhvien";
        public const string Password = "matkhau";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "sendxml-" + Guid.NewGuid().ToString("N"));
        public readonly Form1 Form;

        public Fixture()
        {
            int port = FreePort();
            new StandIn.Server(port, User, Password).Start();

            Bientoancuc.User = User;
            Bientoancuc.Pasword = Password;
            Bientoancuc.urlgateway = Bientoancuc.urlportal = "http://127.0.0.1:" + port;
            Bientoancuc.patchgoi = Directory.CreateDirectory(Path.Combine(Folder, "outgoing")).FullName;
            Bientoancuc.patchsuscess = Directory.CreateDirectory(Path.Combine(Folder, "success")).FullName;
            Bientoancuc.patcherror = Directory.CreateDirectory(Path.Combine(Folder, "error")).FullName;
            Bientoancuc.patchlog = Path.Combine(Folder, "log.mdb");
            Database(Bientoancuc.patchlog, "log.sql");
            Form = new Form1();
            Field("log").SetValue(Form, new Log());
        }

        static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>
        /// Points the gateway, for the time of act, at a server of the test's own that gives a
        /// token, answers a route with the JSON that answer gives, and with 503 where that is null.
        /// </summary>
        public static void WithGateway(Func<string, string> answer, Action act)
        {
            HttpListener gateway = new HttpListener();
            string url = "http://127.0.0.1:" + FreePort() + "/";
            gateway.Prefixes.Add(url);
            gateway.Start();
            new Thread(() =>
            {
                try
                {
                    while (gateway.IsListening)
                    {
                        HttpListenerContext ctx = gateway.GetContext();
                        string route = ctx.Request.Url.AbsolutePath.Trim('/');
                        string json = route == "api/token/take" ? "{\"APIKey\":{\"access_token\":\"a\",\"id_token\":\"b\"}}" : answer(route);
                        if (json == null)
                            ctx.Response.StatusCode = 503;
                        else
                        {
                            byte[] data = Encoding.UTF8.GetBytes(json);
                            ctx.Response.ContentType = "application/json";
                            ctx.Response.OutputStream.Write(data, 0, data.Length);
                        }
                        ctx.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // Close ends a waiting GetContext.
                }
            }) { IsBackground = true }.Start();
            string standIn = Bientoancuc.urlgateway;
            Bientoancuc.urlgateway = url;
            try
            {
                act();
            }
            finally
            {
                Bientoancuc.urlgateway = standIn;
                gateway.Close();
            }
        }

        public static FieldInfo Field(string name)
        {
            return typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        public static void Call(object target, string method)
        {
            typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { null, EventArgs.Empty });
        }

        /// <summary>Makes an SQLite file from a schema beside SendXML.exe; config takes id, value pairs.</summary>
        public static void Database(string file, string schema, params string[] config)
        {
            File.Delete(file);
            using (Process sqlite = Process.Start(new ProcessStartInfo("sqlite3", "\"" + file + "\" \".read '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, schema) + "'\"") { UseShellExecute = false }))
                sqlite.WaitForExit();
            using (OdbcConnection cn = new OdbcConnection("Driver={SQLite3};Database=" + file))
            {
                cn.Open();
                for (int i = 0; i < config.Length; i += 2)
                {
                    OdbcCommand cmd = new OdbcCommand("update config set config_value=? where config_id=?", cn);
                    cmd.Parameters.AddWithValue("?", config[i + 1]);
                    cmd.Parameters.AddWithValue("?", config[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Starts SendXML.exe from the test output, with data.mdb and log.mdb beside it for user,
        /// waits until its listener on 127.0.0.1:9999 takes connections, the last step of
        /// Form1_Load, then runs check and stops it.
        /// </summary>
        public void WithSendXML(string user, Action check)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string own = Path.Combine(Folder, user);
            Database(Path.Combine(bin, "data.mdb"), "data.sql", "User", user, "Password", Password, "url_gateway", Bientoancuc.urlgateway, "url_portal", Bientoancuc.urlportal,
                "file_out0", Directory.CreateDirectory(Path.Combine(own, "outgoing")).FullName, "file_error", Directory.CreateDirectory(Path.Combine(own, "error")).FullName,
                "file_success", Directory.CreateDirectory(Path.Combine(own, "success")).FullName);
            Database(Path.Combine(bin, "log.mdb"), "log.sql");
            ProcessStartInfo info = new ProcessStartInfo("mono", "SendXML.exe") { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardError = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process sendxml = Process.Start(info);
            sendxml.ErrorDataReceived += delegate { };
            sendxml.BeginErrorReadLine();
            try
            {
                for (int i = 0; ; i++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", 9999).Close();
                        break;
                    }
                    catch (SocketException) when (i < 300)
                    {
                        Thread.Sleep(200);
                    }
                }
                check();
            }
            finally
            {
                sendxml.Kill();
                sendxml.WaitForExit();
            }
        }

        /// <summary>
        /// Sends one line on a new connection to 127.0.0.1:9999 and returns all that comes back
        /// until the listener closes the connection.
        /// </summary>
        public static string Ask(string message)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 9999))
            {
                client.ReceiveTimeout = 10000;
                client.Client.Send(Encoding.UTF8.GetBytes(message));
                return new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
            }
        }

        /// <summary>
        /// The TONG_HOP of one claim, admitted 01/12/2026 08:00 at facility 79001; the defaults
        /// pass the gateway's checks.
        /// </summary>
        public static string TongHop(string maLk, string maThe, string hoTen, string ngaySinh = "19800101", string tongChi = "100000", string ngayRa = "202612011000")
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><TONG_HOP><MA_LK>" + maLk + "</MA_LK><MA_BN>BN" + maLk + "</MA_BN><HO_TEN>" + hoTen + "</HO_TEN><NGAY_SINH>" + ngaySinh
                + "</NGAY_SINH><GIOI_TINH>1</GIOI_TINH><MA_THE>" + maThe + "</MA_THE><MA_DKBD>79001</MA_DKBD><GT_THE_TU>20260101</GT_THE_TU><GT_THE_DEN>20271231</GT_THE_DEN>"
                + "<NGAY_VAO>202612010800</NGAY_VAO><NGAY_RA>" + ngayRa + "</NGAY_RA><NGAY_TTOAN>202612011030</NGAY_TTOAN><THANG_QT>12</THANG_QT><NAM_QT>2026</NAM_QT>"
                + "<T_TONGCHI>" + tongChi + "</T_TONGCHI><T_BHTT>80000</T_BHTT><T_BNCCT>20000</T_BNCCT><T_BNTT>0</T_BNTT></TONG_HOP>";
        }

        /// <summary>
        /// Writes a claim file into folder: one HOSO for each TONG_HOP given, its XML1 in base64;
        /// a null gives a HOSO with only an XML2 entry.
        /// </summary>
        public static string ClaimFile(string folder, string name, params string[] tongHop)
        {
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><GIAMDINHHS><THONGTINHOSO><DANHSACHHOSO>");
            foreach (string claim in tongHop)
                xml.Append("<HOSO><FILEHOSO><LOAIHOSO>" + (claim == null ? "XML2</LOAIHOSO><NOIDUNGFILE>" : "XML1</LOAIHOSO><NOIDUNGFILE>" + Form1.Base64Encode(claim)) + "</NOIDUNGFILE></FILEHOSO></HOSO>");
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, xml.Append("</DANHSACHHOSO></THONGTINHOSO></GIAMDINHHS>").ToString());
            return file;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
