/*
 * STAND-IN, not the real service: the social-insurance gateway (egw) and portal are outside
 * servers that can't be reached here, so this small server answers their routes on a loopback
 * port, for the start command and the tests. One facility account, given on the command line,
 * serves for the gateway's token and the portal's sign-in alike. All state lives in memory for as
 * long as it runs, and each answer is computed from the account and the claims it was sent.
 *
 *   mono StandIn.exe PORT USER PASSWORD
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class Server
    {
        class Claim
        {
            public string maHoSo, maGiaoDich, maCSKCB, ngayNhan;
            public Dictionary<string, string> tongHop = new Dictionary<string, string>();
        }

        readonly HttpListener listener = new HttpListener();
        readonly string user, pass;
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly HashSet<string> sessions = new HashSet<string>();
        readonly List<Claim> claims = new List<Claim>();
        int lastCode;

        public Server(int port, string user, string pass)
        {
            this.user = user;
            this.pass = pass;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine("stand-in for the gateway and portal on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves one request at a time on a background thread.</summary>
        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    try
                    {
                        Handle(ctx.Request, ctx.Response);
                    }
                    catch (Exception ex)
                    {
                        ctx.Response.StatusCode = 500;
                        Console.WriteLine(ex);
                    }
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string route = request.Url.AbsolutePath.Trim('/');
            NameValueCollection q = request.QueryString;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (route.StartsWith("api/egw/") && !tokens.Contains(q["token"] + " " + q["id_token"]))
            {
                response.StatusCode = 401;
                return;
            }
            switch (route)
            {
                case "api/token/take":
                    NameValueCollection form = HttpUtility.ParseQueryString(body);
                    if (form["username"] != user || form["password"] != pass)
                    {
                        response.StatusCode = 401;
                        return;
                    }
                    var key = new { access_token = Guid.NewGuid().ToString("N"), id_token = Guid.NewGuid().ToString("N") };
                    tokens.Add(key.access_token + " " + key.id_token);
                    Json(response, new { APIKey = key });
                    return;
                case "api/egw/guiHoSoGiamDinh4210":
                    Json(response, Receive(JsonConvert.DeserializeObject<byte[]>(body), q["maCSKCB"]));
                    return;
                case "api/egw/NhanChiTietLoiHS4210":
                    List<Claim> sent = claims.Where(c => c.maGiaoDich == q["maGiaoDich"]).ToList();
                    if (sent.Count == 0)
                        Json(response, new { maKetQua = "404" });
                    else
                        Json(response, new { maKetQua = "200", dsLoi = sent.SelectMany(Errors).Select(e => new { maLoi = e[0], moTaLoi = e[1] }) });
                    return;
                case "api/egw/NhanLichSuKCB2018":
                    JObject the = JObject.Parse(body);
                    string ngaySinh = (string)the["ngaySinh"];
                    if (ngaySinh.Contains("/"))
                        ngaySinh = DateTime.ParseExact(ngaySinh, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("yyyyMMdd");
                    Json(response, new { maKetQua = "200", dsLichSuKCB2018 = claims.Where(c => c.tongHop["MA_THE"] == (string)the["maThe"] && c.tongHop["HO_TEN"] == (string)the["hoTen"] && c.tongHop["NGAY_SINH"] == ngaySinh).Select(Item) });
                    return;
                case "api/egw/nhanHoSoKCBChiTiet":
                    Claim claim = claims.FirstOrDefault(c => c.maHoSo == q["maHoSo"]);
                    if (claim == null)
                    {
                        Json(response, new { maKetQua = "404" });
                        return;
                    }
                    int loi = Errors(claim).Count();
                    // Received (1), its number of data errors, and its T_BHTT as payment when it has none.
                    Json(response, new { maKetQua = "200", hoSoKCB = new { xml1 = new { tinhTrangGui = 1, loiDuLieu = loi, xuatToan = loi == 0 ? claim.tongHop["T_BHTT"] : null } } });
                    return;
                case "api/egw/NhanKQTiepNhanHS4210":
                    IEnumerable<string> giaoDich = claims.Where(c => c.maCSKCB == q["maCSKCB"] && string.CompareOrdinal(c.ngayNhan, q["tuNgay"]) >= 0 && string.CompareOrdinal(c.ngayNhan, q["denNgay"]) <= 0).Select(c => c.maGiaoDich).Distinct();
                    Json(response, new { maKetQua = "200", dsKQGuiHoSo = giaoDich.Select(g => new { maKetQua = "200", maGiaoDich = g }) });
                    return;
                case "api/egw/NhanChiTietHSNgay4210":
                    Json(response, new { maKetQua = "200", dsHoSo = claims.Where(c => c.maCSKCB == q["maCSKCB"] && c.ngayNhan == q["ngayGui"]).Select(Item) });
                    return;
                case "api/info":
                    // The portal keeps the password of its one account; another user has none.
                    string secret = Guid.NewGuid().ToString("N");
                    Json(response, new { user = Encrypt(secret, q["user"]), pass = Encrypt(secret, q["user"] == user ? pass : ""), encry = secret });
                    return;
                case "login":
                    NameValueCollection login = HttpUtility.ParseQueryString(body);
                    if (login["username"] != user || login["password"] != pass)
                    {
                        response.StatusCode = 401;
                        return;
                    }
                    string session = Guid.NewGuid().ToString("N");
                    sessions.Add(session);
                    response.AppendHeader("Set-Cookie", "session=" + session + "; path=/");
                    return;
                case "tracuu":
                    Cookie cookie = request.Cookies["session"];
                    if (cookie == null || !sessions.Contains(cookie.Value))
                    {
                        response.StatusCode = 401;
                        return;
                    }
                    Html(response, Card(q["maThe"]));
                    return;
            }
            response.StatusCode = 404;
        }

        /// <summary>
        /// Reads a claim file as SendXML does: each HOSO, its XML1 entry decoded from base64 to
        /// the TONG_HOP fields. A file with no HOSO or a claim that doesn't read is refused whole.
        /// </summary>
        object Receive(byte[] file, string maCSKCB)
        {
            List<Claim> received = new List<Claim>();
            string maGiaoDich = "GD" + (++lastCode).ToString("D8");
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(new MemoryStream(file));
                foreach (XmlNode hoSo in doc.SelectNodes("//HOSO"))
                {
                    string xml = Encoding.UTF8.GetString(Convert.FromBase64String(hoSo.SelectSingleNode(".//FILEHOSO[LOAIHOSO='XML1']/NOIDUNGFILE").InnerText));
                    XmlDocument xml1 = new XmlDocument();
                    xml1.LoadXml(xml.Substring(xml.IndexOf('<')));
                    Claim claim = new Claim { maHoSo = "HS" + (++lastCode).ToString("D8"), maGiaoDich = maGiaoDich, maCSKCB = maCSKCB, ngayNhan = DateTime.Now.ToString("yyyyMMdd") };
                    foreach (XmlNode field in xml1.SelectSingleNode("//TONG_HOP").ChildNodes)
                        claim.tongHop[field.Name] = field.InnerText;
                    received.Add(claim);
                }
            }
            catch (Exception)
            {
                received.Clear();
            }
            if (received.Count == 0)
                return new { maKetQua = "400", maGiaoDich = (string)null };
            claims.AddRange(received);
            return new { maKetQua = "200", maGiaoDich };
        }

        /// <summary>The checks that the gateway makes on a claim: code and text of each error.</summary>
        static IEnumerable<string[]> Errors(Claim claim)
        {
            Dictionary<string, string> t = claim.tongHop;
            Func<string, decimal> so = name => decimal.Parse(t[name], CultureInfo.InvariantCulture);
            if (so("T_TONGCHI") != so("T_BHTT") + so("T_BNCCT") + so("T_BNTT"))
                yield return new[] { "TONGCHI", "MA_LK " + t["MA_LK"] + ": T_TONGCHI khác T_BHTT + T_BNCCT + T_BNTT" };
            if (string.CompareOrdinal(t["NGAY_RA"], t["NGAY_VAO"]) < 0)
                yield return new[] { "NGAY_RA", "MA_LK " + t["MA_LK"] + ": NGAY_RA trước NGAY_VAO" };
            if (string.CompareOrdinal(t["GT_THE_DEN"], t["NGAY_VAO"].Substring(0, 8)) < 0)
                yield return new[] { "GT_THE_DEN", "MA_LK " + t["MA_LK"] + ": thẻ hết hạn trước NGAY_VAO" };
        }

        static object Item(Claim c)
        {
            return new { c.maHoSo, c.maCSKCB, ngayVao = c.tongHop["NGAY_VAO"] };
        }

        /// <summary>The portal's card lookup page: the newest claim of that card, if any.</summary>
        string Card(string maThe)
        {
            StringBuilder page = new StringBuilder("<html><body><table><tr><th>STT</th><th>Mã thẻ</th><th>Họ tên</th><th>Ngày sinh</th><th>Giới tính</th><th>Nơi ĐKBĐ</th><th>Hạn thẻ đến</th></tr>");
            Claim claim = claims.LastOrDefault(c => c.tongHop["MA_THE"] == maThe);
            if (claim != null)
            {
                page.Append("<tr><td>1</td>");
                foreach (string name in new[] { "MA_THE", "HO_TEN", "NGAY_SINH", "GIOI_TINH", "MA_DKBD", "GT_THE_DEN" })
                    page.Append("<td>" + WebUtility.HtmlEncode(claim.tongHop[name]) + "</td>");
                page.Append("</tr>");
            }
            return page.Append("</table></body></html>").ToString();
        }

        /// <summary>The portal's encryption of its sign-in: TripleDES keyed by the MD5 of key, base64.</summary>
        static string Encrypt(string key, string text)
        {
            using (MD5 md5 = MD5.Create())
            using (TripleDES des = TripleDES.Create())
            {
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        static void Json(HttpListenerResponse response, object value)
        {
            Write(response, "application/json", JsonConvert.SerializeObject(value));
        }

        static void Html(HttpListenerResponse response, string page)
        {
            Write(response, "text/html; charset=utf-8", page);
        }

        static void Write(HttpListenerResponse response, string type, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            response.ContentType = type;
            response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
