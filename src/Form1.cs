/*
 * Reads login and folder settings on load, signs in to get a session cookie, then starts two
 * timers and a local socket listener that all share that cookie, the static Bientoancuc settings
 * and the log database. timer1 picks up XML files from the outgoing folder and pulls summary
 * fields out of each claim's embedded base64 document. It then posts the whole file to the
 * gateway, moves it to the success or error folder by result code, and inserts or updates one log
 * row per claim. timer2 walks log rows by their trangthai_hs value: it fetches error lists, then
 * matches each claim to a gateway record code, then fetches that record's status. Every gateway
 * call first takes a fresh token through Token(), and the background worker answers one-line
 * requests on the loopback port using the cookie.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Net;
using Newtonsoft.Json;
using HtmlAgilityPack;
namespace SendXML
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Sockets accepted by listenerThread; handlerThread takes the most recently added one, and
        /// additions happen under lock(this).
        /// </summary>
        ArrayList nSockets;
        private BackgroundWorker backgroundWorker;
        private const Int32 BUFFER_SIZE = 2048;
        /// <summary>
        /// Stays empty until Form1_Load finishes the login; while it is empty the socket listener
        /// replies "Wait" instead of doing a lookup.
        /// </summary>
        public string cookie = "";
        Connect assces;
        Log log;
        /// <summary>
        /// The background listener binds only to this port on TCP_Address, so it accepts
        /// connections from the same machine only.
        /// </summary>
        private Int32 PORT_NUMBER = 9999;
        private String TCP_Address = "127.0.0.1";
        private FileSystemWatcher watcherfile = new FileSystemWatcher();
        /// <summary>
        /// Reply text, reused for each request handled in backgroundWorker_DoWork.
        /// </summary>
        private string answer = "";
        /// <summary>
        /// Text of the current socket request after null bytes are stripped; reset to empty after
        /// each reply.
        /// </summary>
        private string message = "";
        /// <summary>
        /// Keeps the listener loop running; it is set to false while a request is handled and set
        /// back to true afterwards.
        /// </summary>
        private bool flash = true;

        

        /// <summary>
        /// Only wires the worker here; RunWorkerAsync is called at the end of Form1_Load, so the
        /// listener starts only after the login attempt has returned.
        /// </summary>
        public Form1()
        {            
            InitializeComponent();
            nSockets = new ArrayList();

            //Khởi tạo một đối tượng BackgroundWorker.
            backgroundWorker = new BackgroundWorker();
            //Khai báo phương thức xử lý sự kiện DoWork
            backgroundWorker.DoWork += new DoWorkEventHandler(
                this.backgroundWorker_DoWork);
            //Khai báo phương thức xử lý sự kiện RunWorkerCompleted
            backgroundWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(
                this.backgroundWorker_RunWorkerCompleted);
            //Khai báo cho phép kiểm tra sự kiện ProgressChanged
            backgroundWorker.WorkerReportsProgress = true;

            // Allow the background worker to be able to be canclled.
            // If you do not set this property to true, the CancelAsync method
            // raise an Invalid Operation Exception.
            backgroundWorker.WorkerSupportsCancellation = true;           
        }
        /// <summary>
        /// Turns base64 text into UTF-8 text, for example "QUJD" becomes "ABC"; input that is not
        /// valid base64 throws FormatException, which timer1_Tick catches.
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }
        /// <summary>
        /// Inverse of Base64Decode: UTF-8 bytes, then base64, so "ABC" becomes "QUJD".
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
        private void backgroundWorker_RunWorkerCompleted(
   object sender, RunWorkerCompletedEventArgs e)
        {

        }
        /// <summary>
        /// The receive buffer is a fixed 255 bytes, and the unused tail stays zero. Dropping every
        /// '\0' keeps that padding out of the request text, so "abc" plus 252 zero bytes becomes
        /// "abc". Null characters inside the text are removed too.
        /// </summary>
        string cleanMessage(byte[] bytes)
        {
            string message = System.Text.Encoding.UTF8.GetString(bytes);
            string newmessage = "";
            foreach (char item in message)
            {
                if (item != '\0')
                {
                    newmessage+= item;
                }
            }
            return newmessage;
        }
        /// <summary>
        /// Serves one connection at a time: accept, read once, reply, close, then accept the next.
        /// A request is either "checkserver" or a card number to look up. An exception in one
        /// exchange, such as a failed lookup, closes that connection without a reply.
        /// </summary>
        private async void backgroundWorker_DoWork(
          object sender, DoWorkEventArgs e)
        {
           try
            {
                System.Net.IPAddress ipAd = System.Net.IPAddress.Parse(TCP_Address);
                TcpListener listener = new TcpListener(ipAd, PORT_NUMBER);
                listener.Start();
                // Blocks this worker thread until a client connects.
                Socket socket = listener.AcceptSocket();
                while(flash)
                {
                    if (socket.Connected)
                    {
                        try
                        {
                            byte[] buffer = new byte[255];
                            // A single Receive call reads at most 255 bytes, so a request must arrive
                            // in one read, and anything longer is cut off.
                            socket.Receive(buffer, 0, buffer.Length, SocketFlags.None);                        
                            message = cleanMessage(buffer);
                            // An empty message, for example a client that connects and closes without
                            // sending, gets no reply; the socket is just closed.
                            if (message != "")
                            {
                                flash = false;
                                // Health check: "OK" once the login has produced a cookie, otherwise
                                // "Wait".
                                if (message.Trim() == "checkserver")
                                {
                                    if (cookie != string.Empty)
                                        answer = "OK";
                                    else
                                    {
                                        answer = "Wait";
                                    }
                                    buffer = System.Text.Encoding.UTF8.GetBytes(answer);
                                    socket.Send(buffer);

                                }
                                else if (cookie != string.Empty)
                                {
                                    // The trimmed message is passed as the lookup key together with
                                    // the session cookie. The reply joins columns 1 to 5 of the first
                                    // row with '|', so a row [x, a, b, c, d, e] becomes "a|b|c|d|e".
                                    // An empty table throws here, and the exchange ends with no reply.
                                    DataTable dt = await InsurancePortal.GetBHYTGD(cookie, message.Trim());
                                    answer = dt.Rows[0][1].ToString() + "|" + dt.Rows[0][2].ToString() + "|" + dt.Rows[0][3].ToString() + "|" + dt.Rows[0][4].ToString() + "|" + dt.Rows[0][5].ToString();
                                    buffer = System.Text.Encoding.UTF8.GetBytes(answer);
                                    socket.Send(buffer);
                                }
                                else
                                {
                                    answer = "Wait";
                                    buffer = System.Text.Encoding.UTF8.GetBytes(answer);
                                    socket.Send(buffer);
                                }
                                message = "";
                                flash = true;
                            }
                        }
                        catch (Exception)
                        {
                            // A failed lookup or a broken connection ends only this exchange: the
                            // socket is closed with no reply and the next client is served.
                            flash = true;
                        }
                        // Each connection carries exactly one exchange; the client must reconnect
                        // for the next request.
                        socket.Close();
                        socket = listener.AcceptSocket();
                    }
                }                
               
            }
            catch (Exception)
            {
                
              
            }
            
        } 
        /// <summary>
        /// Accepts on PORT_NUMBER in a loop and starts one handler thread for each connection. Each
        /// socket is added to nSockets under lock(this) just before its thread starts, so that the
        /// thread can find it.
        /// </summary>
        public void listenerThread()
        {
            TcpListener tcpListener = new TcpListener(PORT_NUMBER);
            tcpListener.Start();
            while (true)
            {
                Socket handlerSocket = tcpListener.AcceptSocket();
                if (handlerSocket.Connected)
                {
                    // Turns off WinForms cross-thread checks for the whole process, so controls
                    // touched from these threads raise no InvalidOperationException.
                    Control.CheckForIllegalCrossThreadCalls = false;
                    lock (this)
                    {
                        nSockets.Add(handlerSocket);
                    }
                    ThreadStart thdstHandler = new ThreadStart(handlerThread);
                    Thread thdHandler = new Thread(thdstHandler);
                    thdHandler.Start();
                }
            }
        }

        public void handlerThread()
        {
            // Takes the last socket in the list, which is the one added just before this thread
            // was started; the pairing holds only if no other socket is added in between.
            Socket socket = (Socket)nSockets[nSockets.Count - 1];
            lock (this)
            {
                while (true)
                {
                    if (socket.Connected)
                    {
                        byte[] buffer = new byte[255];

                        // Nhận thông điệp từ máy khách
                        socket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
                        string msg = cleanMessage(buffer);

                        // Echo reply: "ping" comes back as "Server has recieve: ping"; cleanMessage
                        // drops the buffer's zero padding.
                        string el = "Server has recieve: " + msg;

                        buffer = Encoding.UTF8.GetBytes(el);
                        //Gửi trả thông điệp về máy khách
                        socket.Send(buffer);                        
                        socket.Close();
                        // One exchange per connection; leaving also releases lock(this) for the
                        // next socket.
                        break;
                    }
                }
            }
        }       
        /// <summary>
        /// The two database paths are set before Connect and Log are created. Each config query is
        /// read at Rows[0], so a missing config key throws, and then neither the login, the timers
        /// nor the listener start.
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            Bientoancuc.patchlog = Path.Combine(Application.StartupPath, "log.mdb");
            Bientoancuc.patch = Path.Combine(Application.StartupPath, "data.mdb");           
            assces = new Connect();
            log = new Log();

            DataTable dtuser = assces.LayDataTable("select config_id,config_value from config where config_id='User'");
            DataTable dtpass = assces.LayDataTable("select config_id,config_value from config where config_id='Password'");

            DataTable dtpathin = assces.LayDataTable("select config_id,config_value from config where config_id='file_out0'");
            DataTable dtpatheror = assces.LayDataTable("select config_id,config_value from config where config_id='file_error'");
            DataTable dtpathsuscees = assces.LayDataTable("select config_id,config_value from config where config_id='file_success'");
            DataTable dturlgateway = assces.LayDataTable("select config_id,config_value from config where config_id='url_gateway'");
            DataTable dturlportal = assces.LayDataTable("select config_id,config_value from config where config_id='url_portal'");

            // Bientoancuc.User is used later as a prefix source: its first two characters become
            // maTinh and its first five become maCSKCB in the gateway queries.
            Bientoancuc.User = dtuser.Rows[0][1].ToString();
            Bientoancuc.Pasword = dtpass.Rows[0][1].ToString();

            // patchgoi is the folder that timer1 scans, and patcherror and patchsuscess are where
            // sent files are moved.
            Bientoancuc.patchgoi = dtpathin.Rows[0][1].ToString();
            Bientoancuc.patcherror = dtpatheror.Rows[0][1].ToString();
            Bientoancuc.patchsuscess = dtpathsuscees.Rows[0][1].ToString();
            // Base addresses of the gateway, for the token and every api/egw call, and of the
            // portal, for InsurancePortal.
            Bientoancuc.urlgateway = dturlgateway.Rows[0][1].ToString();
            Bientoancuc.urlportal = dturlportal.Rows[0][1].ToString();

            // Info returns encrypted credentials for the user, and both are decrypted with
            // cap.encry before AutoLoginApi signs in and returns the cookie that the listener
            // checks.
            CaptchaResul cap = await InsurancePortal.Info(Bientoancuc.User);
            cookie = await InsurancePortal.AutoLoginApi(InsurancePortal.Decrypt(cap.encry, cap.user), InsurancePortal.Decrypt(cap.encry, cap.pass),true);

            notifyIcon1.BalloonTipText = "Connected!";
            notifyIcon1.ShowBalloonTip(1000);
            // The timers start only after the awaited login returns, so the first folder scan and
            // status check happen after the cookie has been assigned.
            timer1.Start();
            timer2.Start();
            // Call BackgroundworkerThreads function to Run on backGround                    
            backgroundWorker.RunWorkerAsync();
        }
               
        //get apikey
        public static ApiKey Token()
        {
            // Posts the configured username and password as a form to the token endpoint. It
            // blocks on .Result and returns the APIKey from the response, or null on a non-success
            // status. Callers read apiKey.access_token straight away, so a null result throws
            // NullReferenceException, and the calling timer's catch reports it.
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.BaseAddress = new Uri(Bientoancuc.urlgateway);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Set just below int.MaxValue, the largest value HttpClient accepts for this
                // property, so large responses are not rejected for size.
                httpClient.MaxResponseContentBufferSize = 2000005000;
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("username", Bientoancuc.User);
                dictionary.Add("password", Bientoancuc.Pasword);
                FormUrlEncodedContent content = new FormUrlEncodedContent(dictionary);
                // .Result blocks the calling thread; the timers run on the UI thread, so the form
                // is unresponsive until the gateway answers.
                HttpResponseMessage httpResponseMessage = httpClient.PostAsync("api/token/take", content).Result;
                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    return httpResponseMessage.Content.ReadAsAsync<KQPhienLamViec>().Result.APIKey;
                }
                return null;
            }
        }
        /// <summary>
        /// Reads the whole file and posts it as the JSON body. Json.NET writes a byte[] as one
        /// base64 string. The query carries loaiHoSo 3 and two prefixes of the user name: for a
        /// user "01234xyz", maTinh is "01" and maCSKCB is "01234". A user name shorter than five
        /// characters makes Substring throw. A non-success status comes back as the result code,
        /// so that timer1_Tick moves the file to the error folder and logs it.
        /// </summary>
        public KQGuiHS SendXMLAuto(string file)
        {
            ApiKey apiKey = Token();

            Byte[] data = File.ReadAllBytes(file);

            string api = string.Format("api/egw/guiHoSoGiamDinh4210?token={0}&id_token={1}&username={2}&password={3}&loaiHoSo={4}&maTinh={5}&maCSKCB={6}", apiKey.access_token, apiKey.id_token, Bientoancuc.User, Bientoancuc.Pasword, 3, Bientoancuc.User.Substring(0, 2), Bientoancuc.User.Substring(0, 5));

            using (HttpClient _httpClient = new HttpClient())
            {
                _httpClient.BaseAddress = new Uri(Bientoancuc.urlgateway);
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                _httpClient.MaxResponseContentBufferSize = 2000005000;
                // The file bytes are the body and everything else, including the credentials, goes
                // in the query string.
                HttpResponseMessage responeMon = _httpClient.PostAsJsonAsync<Byte[]>(api, data).Result;
                if (responeMon.IsSuccessStatusCode)
                {
                    return responeMon.Content.ReadAsAsync<KQGuiHS>().Result;
                }
                else
                {
                    return new KQGuiHS { maKetQua = ((int)responeMon.StatusCode).ToString() };
                }

            }
        }
        /// <summary>
        /// Looks up claim history by card number, name and birth date, sent as the JSON body.
        /// timer2_Tick uses the returned dsLichSuKCB2018 list to find the record code for a logged
        /// claim. Returns null when the status is not a success.
        /// </summary>
        public KQNhanLichSuKCBBS NhanLichSuKCB2018(string maThe, string hoTen, string ngaySinh)
        {
            ApiKey apiKey = Token();

            string apit = string.Format("api/egw/NhanLichSuKCB2018?token={0}&id_token={1}&username={2}&password={3}", apiKey.access_token, apiKey.id_token, Bientoancuc.User, Bientoancuc.Pasword);

            using (HttpClient _httpClient = new HttpClient())
            {
                _httpClient.BaseAddress = new Uri(Bientoancuc.urlgateway);
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                _httpClient.MaxResponseContentBufferSize = 2000005000;
                HttpResponseMessage responeMon = _httpClient.PostAsJsonAsync<ApiTheBHYT2018>(apit, new ApiTheBHYT2018
                {
                    maThe = maThe,
                    hoTen = hoTen,
                    ngaySinh = ngaySinh
                }).Result;
                if (responeMon.IsSuccessStatusCode)
                {
                    return responeMon.Content.ReadAsAsync<KQNhanLichSuKCBBS>().Result;
                }
                else
                {
                    return null;
                }

            }
        }
        /// <summary>
        /// Same request pattern as NhanLichSuKCB2018, but with a body that also carries gender,
        /// facility code and a date range.
        /// </summary>
        public KQNhanLichSuKCB595 NhanLichSuKCB595(string maThe, string hoTen, string ngaySinh, string gioiTinh, string maKCB, string ngayBD, string ngayKT)
        {
            ApiKey apiKey = Token();

            string apit = string.Format("api/egw/NhanLichSuKCB2018?token={0}&id_token={1}&username={2}&password={3}", apiKey.access_token, apiKey.id_token, Bientoancuc.User, Bientoancuc.Pasword);

            using (HttpClient _httpClient = new HttpClient())
            {
                _httpClient.BaseAddress = new Uri(Bientoancuc.urlgateway);
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                _httpClient.MaxResponseContentBufferSize = 2000005000;
                HttpResponseMessage responeMon = _httpClient.PostAsJsonAsync<ApiTheBHYT595>(apit, new ApiTheBHYT595
                {
                    maThe = maThe,
                    hoTen=hoTen,
                    ngaySinh=ngaySinh,
                    gioiTinh=gioiTinh,
                    maCSKCB=maKCB,
                    ngayBD=ngayBD,
                    ngayKT=ngayKT
                }).Result;
                if (responeMon.IsSuccessStatusCode)
                {
                    // Shows the raw JSON in the text box before deserializing. The response
                    // content is buffered, so it can be read a second time by ReadAsAsync.
                    textBox1.Text = responeMon.Content.ReadAsStringAsync().Result;
                    return responeMon.Content.ReadAsAsync<KQNhanLichSuKCB595>().Result;
                }
                else
                {
                    return null;
                }

            }
        }
        /// <summary>
        /// Fetches full detail for one record code, passed in the query as maHoSo; the body is an
        /// empty object. timer2_Tick reads hoSoKCB.xml1 from the result to update the log status.
        /// </summary>
        public NhanChiTietHSKCB NhanHSKCBChiTiet(string maHS)
        {
            ApiKey apiKey = Token();

            string apit = string.Format("api/egw/nhanHoSoKCBChiTiet?token={0}&id_token={1}&username={2}&password={3}&maHoSo={4}", apiKey.access_token, apiKey.id_token, Bientoancuc.User, Bientoancuc.Pasword, maHS);

            using (HttpClient _httpClient = new HttpClient())
            {
                _httpClient.BaseAddress = new Uri(Bientoancuc.urlgateway);
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                _httpClient.MaxResponseContentBufferSize = 2000005000;
                HttpResponseMessage responeMon = _httpClient.PostAsJsonAsync<EmptyRequest>(apit, new EmptyRequest { }).Result;
                if (responeMon.IsSuccessStatusCode)
                {
                    textBox1.Text = responeMon.Content.ReadAsStringAsync().Result;
                    return responeMon.Content.ReadAsAsync<NhanChiTietHSKCB>().Result;
                }
                else
                {
                    return null;
                }

            }
        }
        /// <summary>
        /// Asks for receipt results over a date range given as tuNgay and denNgay, for loaiHoSo 3
        /// and the facility prefix of the user name.
        /// </summary>
        public DsKQGuiHosoNgay2018 NhanKQTiepNhanHS4210(string tuNgay, string denNgay)
        {
            ApiKey apiKey = Token();

            string apit = string.Format("api/egw/NhanKQTiepNhanHS4210?token={0}&id_token={1}&username={2}&password={3}&loaiHoSo={4}&maCSKCB={5}&tuNgay={6}&denNgay={7}", apiKey.access_token, apiKey.id_token, Bientoancuc.User, Bientoancuc.Pasword, 3, Bientoancuc.User.Substring(0,5), tuNgay, denNgay);

            using (HttpClient _httpClient = new HttpClient())
            {
                _httpClient.BaseAddress = new Uri(Bientoancuc.urlgateway);
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                _httpClient.MaxResponseContentBufferSize = 2000005000;
                HttpResponseMessage responeMon = _httpClient.PostAsJsonAsync<EmptyRequest>(apit, new EmptyRequest { }).Result;
                if (responeMon.IsSuccessStatusCode)
                {
                    return responeMon.Content.ReadAsAsync<DsKQGuiHosoNgay2018>().Result;
                }
                else
                {
                    return null;
                }

            }
        }
        /// <summary>
        /// Fetches per-record detail for one sending day, ngayGui, using the same facility prefix
        /// and loaiHoSo 3 as the other queries.
        /// </summary>
        public NhanChiTietHSNgay4210 NhanChiTietHSNgay4210(string ngayGui)
        {
            ApiKey apiKey = Token();

            string apit = string.Format("api/egw/NhanChiTietHSNgay4210?token={0}&id_token={1}&username={2}&password={3}&loaiHoSo={4}&maCSKCB={5}&ngayGui={6}", apiKey.access_token, apiKey.id_token, Bientoancuc.User, Bientoancuc.Pasword, 3, Bientoancuc.User.Substring(0, 5), ngayGui);

            using (HttpClient _httpClient = new HttpClient())
            {
                _httpClient.BaseAddress = new Uri(Bientoancuc.urlgateway);
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                _httpClient.MaxResponseContentBufferSize = 2000005000;
                HttpResponseMessage responeMon = _httpClient.PostAsJsonAsync<EmptyRequest>(apit, new EmptyRequest { }).Result;
                if (responeMon.IsSuccessStatusCode)
                {
                    return responeMon.Content.ReadAsAsync<NhanChiTietHSNgay4210>().Result;
                }
                else
                {
                    return null;
                }

            }
        }
        /// <summary>
        /// Same request as NhanChiTietHSNgay4210 but returns the raw response text, or "" on a
        /// non-success status, without deserializing.
        /// </summary>
        public string NhanChiTietHSNgay4210Test(string ngayGui)
        {
            ApiKey apiKey = Token();

            string apit = string.Format("api/egw/NhanChiTietHSNgay4210?token={0}&id_token={1}&username={2}&password={3}&loaiHoSo={4}&maCSKCB={5}&ngayGui={6}", apiKey.access_token, apiKey.id_token, Bientoancuc.User, Bientoancuc.Pasword, 3, Bientoancuc.User.Substring(0, 5), ngayGui);

            using (HttpClient _httpClient = new HttpClient())
            {
                _httpClient.BaseAddress = new Uri(Bientoancuc.urlgateway);
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                _httpClient.MaxResponseContentBufferSize = 2000005000;
                HttpResponseMessage responeMon = _httpClient.PostAsJsonAsync<EmptyRequest>(apit, new EmptyRequest { }).Result;
                if (responeMon.IsSuccessStatusCode)
                {
                    return responeMon.Content.ReadAsStringAsync().Result;
                }
                else
                {
                    return "";
                }

            }
        }
        /// <summary>
        /// Fetches the error list for one transaction code, the maGiaoDich returned by SendXMLAuto
        /// and stored in the log as maGD.
        /// </summary>
        public NhanChiTietLoiHS4210 NhanChiTietLoiHS4210(string maGiaoDich)
        {
            ApiKey apiKey = Token();

            string apit = string.Format("api/egw/NhanChiTietLoiHS4210?token={0}&id_token={1}&username={2}&password={3}&maCSKCB={4}&maGiaoDich={5}", apiKey.access_token, apiKey.id_token, Bientoancuc.User, Bientoancuc.Pasword, Bientoancuc.User.Substring(0, 5), maGiaoDich);

            using (HttpClient _httpClient = new HttpClient())
            {
                _httpClient.BaseAddress = new Uri(Bientoancuc.urlgateway);
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                _httpClient.MaxResponseContentBufferSize = 2000005000;
                HttpResponseMessage responeMon = _httpClient.PostAsJsonAsync<EmptyRequest>(apit, new EmptyRequest { }).Result;
                if (responeMon.IsSuccessStatusCode)
                {
                    return responeMon.Content.ReadAsAsync<NhanChiTietLoiHS4210>().Result;
                }
                else
                {
                    return null;
                }

            }
        }
        /// <summary>
        /// The form starts minimized with no taskbar button; this hides it completely so that only
        /// the tray icon remains.
        /// </summary>
        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
                notifyIcon1.ShowBalloonTip(1000);
            }
        }
        /// <summary>
        /// Reports only whether the text parses as XML; the parsed document is thrown away.
        /// </summary>
        private bool CheckXML(string xml)
        {
            try
            {
                XmlDocument xmlDogument = new XmlDocument();
                xmlDogument.LoadXml(xml);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// With overwrite set, an existing destination file is deleted first; without it the method
        /// returns false and leaves the source in place. File.Move throws if the source is missing.
        /// timer1_Tick always passes true.
        /// </summary>
        private bool MoveFile(string pathFile, string DesFile, bool overwrite)
        {
            // Kiem tra file ton tai
            if (File.Exists(DesFile))
            {
                if (overwrite)
                    File.Delete(DesFile);
                else
                    return false;
            }
            File.Move(pathFile, DesFile);
            return true;
        }
        
        private void timer1_Tick(object sender, EventArgs e)
        {
            // Stops the 13000 ms timer during the tick so that a slow pass, with its blocking HTTP
            // calls, cannot re-enter; the finally block restarts it.
            timer1.Stop();
            try
            {
                bool kt = true;
                if (!Directory.Exists(Bientoancuc.patchgoi))
                {
                    notifyIcon1.BalloonTipText = "Không tìm thấy thư mục: " + Bientoancuc.patchgoi;
                    notifyIcon1.ShowBalloonTip(1000);
                    kt = false;
                }
                    
                if (kt)
                {
                    // Only *.xml files directly in the folder are taken; subfolders are not
                    // scanned.
                    string[] files = Directory.GetFiles(Bientoancuc.patchgoi, "*.xml");
                    // A failure on any file jumps to this catch and skips the remaining files
                    // until the next tick. A file that failed before being moved is tried again
                    // then.
                    try
                    {
                        foreach (string item in files)
                        {
                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.Load(item);
                            // Each HOSO element is one claim; a file can hold several, and each
                            // one gets its own log row.
                            XmlNodeList nodeL = xmlDoc.SelectNodes("//HOSO");

                            string ma_lk = "";
                            string ma_bn = "";
                            string ho_ten = "";
                            string ngay_sinh = "";
                            string gioi_tinh = "";
                            string ma_the = "";
                            string ngay_bd = "";
                            string ngay_kt = "";
                            string ma_dkbd = "";
                            string ngay_vao = "";

                            string ngay_ra = "";
                            string ngay_ttoan = "";
                            string thang_qt = "";
                            string nam_qt = "";
                            string t_tongchi = "";
                            string t_bhtt = "";
                            string t_bncct = "";
                            string t_bntt = "";
                            string path = "";

                            // One row per claim with 18 columns. The column order is not the order
                            // of reading: MA_DKBD goes to index 6, and the card validity dates go
                            // to 7 and 8. InserLog takes the columns in index order.
                            string[,] listkq = new string[nodeL.Count, 18];

                            for (int i = 0; i < nodeL.Count; i++)
                            {
                                XmlNode nodeHoSo = nodeL.Item(i).CloneNode(true);
                                // Cloning detaches the HOSO element, so the leading // in this
                                // XPath searches only within this claim and not the whole file. A
                                // claim without an XML1 entry gives null here, and the next line
                                // throws.
                                XmlNode nodeXML1 = nodeHoSo.SelectSingleNode("//FILEHOSO[LOAIHOSO='XML1']/NOIDUNGFILE");
                                string xml = Base64Decode(nodeXML1.InnerText);
                                // If the decoded text does not parse, everything up to and
                                // including the first "?>" is dropped before a second attempt, so
                                // text with a broken prolog keeps only what follows it. If there
                                // is no "?>", IndexOf returns -1 and only the first character is
                                // removed.
                                if (!CheckXML(xml))
                                    xml = xml.Remove(0, xml.IndexOf("?>", 0) + 2);

                                XmlDocument xmlDogument = new XmlDocument();
                                xmlDogument.LoadXml(xml);
                                // Every TONG_HOP field is required; a missing element gives null,
                                // and reading InnerText throws.
                                XmlNode MA_LK = xmlDogument.SelectSingleNode("//TONG_HOP/MA_LK");
                                ma_lk = MA_LK.InnerText;
                                listkq[i, 0] = ma_lk;
                                XmlNode MA_BN = xmlDogument.SelectSingleNode("//TONG_HOP/MA_BN");
                                ma_bn = MA_BN.InnerText;
                                listkq[i, 1] = ma_bn;
                                XmlNode HO_TEN = xmlDogument.SelectSingleNode("//TONG_HOP/HO_TEN");
                                ho_ten = HO_TEN.InnerText;
                                listkq[i, 2] = ho_ten;
                                XmlNode NGAY_SINH = xmlDogument.SelectSingleNode("//TONG_HOP/NGAY_SINH");
                                ngay_sinh = NGAY_SINH.InnerText;
                                listkq[i, 3] = ngay_sinh;
                                XmlNode GIOI_TINH = xmlDogument.SelectSingleNode("//TONG_HOP/GIOI_TINH");
                                gioi_tinh = GIOI_TINH.InnerText;
                                listkq[i, 4] = gioi_tinh;
                                XmlNode MA_THE = xmlDogument.SelectSingleNode("//TONG_HOP/MA_THE");
                                ma_the = MA_THE.InnerText;
                                listkq[i, 5] = ma_the;
                                XmlNode GT_THE_TU = xmlDogument.SelectSingleNode("//TONG_HOP/GT_THE_TU");
                                ngay_bd = GT_THE_TU.InnerText;
                                listkq[i, 7] = ngay_bd;
                                XmlNode GT_THE_DEN = xmlDogument.SelectSingleNode("//TONG_HOP/GT_THE_DEN");
                                ngay_kt = GT_THE_DEN.InnerText;
                                listkq[i, 8] = ngay_kt;
                                XmlNode MA_DKBD = xmlDogument.SelectSingleNode("//TONG_HOP/MA_DKBD");
                                ma_dkbd = MA_DKBD.InnerText;
                                listkq[i, 6] = ma_dkbd;
                                XmlNode NGAY_VAO = xmlDogument.SelectSingleNode("//TONG_HOP/NGAY_VAO");
                                ngay_vao = NGAY_VAO.InnerText;
                                listkq[i, 9] = ngay_vao;
                                XmlNode NGAY_RA = xmlDogument.SelectSingleNode("//TONG_HOP/NGAY_RA");
                                ngay_ra = NGAY_RA.InnerText;
                                listkq[i, 10] = ngay_ra;
                                XmlNode NGAY_TTOAN = xmlDogument.SelectSingleNode("//TONG_HOP/NGAY_TTOAN");
                                ngay_ttoan = NGAY_TTOAN.InnerText;
                                listkq[i, 11] = ngay_ttoan;
                                XmlNode THANG_QT = xmlDogument.SelectSingleNode("//TONG_HOP/THANG_QT");
                                thang_qt = THANG_QT.InnerText;
                                listkq[i, 12] = thang_qt;
                                XmlNode NAM_QT = xmlDogument.SelectSingleNode("//TONG_HOP/NAM_QT");
                                nam_qt = NAM_QT.InnerText;
                                listkq[i, 13] = nam_qt;
                                XmlNode T_TONGCHI = xmlDogument.SelectSingleNode("//TONG_HOP/T_TONGCHI");
                                t_tongchi = T_TONGCHI.InnerText;
                                listkq[i, 14] = t_tongchi;
                                XmlNode T_BHTT = xmlDogument.SelectSingleNode("//TONG_HOP/T_BHTT");
                                t_bhtt = T_BHTT.InnerText;
                                listkq[i, 15] = t_bhtt;
                                XmlNode T_BNCCT = xmlDogument.SelectSingleNode("//TONG_HOP/T_BNCCT");
                                t_bncct = T_BNCCT.InnerText;
                                listkq[i, 16] = t_bncct;
                                XmlNode T_BNTT = xmlDogument.SelectSingleNode("//TONG_HOP/T_BNTT");
                                t_bntt = T_BNTT.InnerText;
                                listkq[i, 17] = t_bntt;


                            }
                            // The file is sent only after all its claims have been parsed, so a
                            // parse failure leaves the file unsent in the folder.
                            KQGuiHS kq = SendXMLAuto(item);
                            FileInfo files2 = new FileInfo(item);
                            // Only the result code "200" counts as success; any other code moves
                            // the file to the error folder, and both paths overwrite a file with
                            // the same name.
                            if (kq.maKetQua == "200")
                            {
                                path = Bientoancuc.patchsuscess + @"\" + files2.Name;

                                MoveFile(item, path, true);
                            }
                            else
                            {
                                path = Bientoancuc.patcherror + @"\" + files2.Name;
                                MoveFile(item, path, true);
                            }
                            // A fresh Log instance is created for each file's batch of log writes.
                            log = new Log();
                            for (int i = 0; i < nodeL.Count; i++)
                            {
                                // Single quotes are doubled for the SQL literal, so O'Brien
                                // becomes O''Brien. Exactly one existing row with this ma_lk is
                                // updated with the new transaction and path. Zero matches, or
                                // duplicates, lead to an insert.
                                if (log.LayDataTable("select * from log where ma_lk='" + listkq[i, 0].Replace("'", "''") + "'").Rows.Count == 1)
                                {
                                    log.UpdateSend(kq.maGiaoDich, 0, 999, kq.maKetQua, listkq[i, 0], path, DateTime.Now);
                                }
                                else
                                {
                                    var format = "yyyyMMddHHmm";
                                    var format2 = "yyyyMMdd";
                                    // Admission, discharge and payment times must be exactly 12
                                    // digits in yyyyMMddHHmm form; any other shape throws
                                    // FormatException and stops this file's logging.
                                    DateTime tg_vao = DateTime.ParseExact(listkq[i, 9], format, null);
                                    DateTime tg_ra = DateTime.ParseExact(listkq[i,10], format, null);
                                    DateTime tg_tt = DateTime.ParseExact(listkq[i,11], format, null);
                                    string ngaysinh = "";
                                    // An eight-digit birth date is rewritten as dd/MM/yyyy; any
                                    // other length, such as a year alone, is stored unchanged.
                                    if (listkq[i, 3].Length == 8)
                                    {
                                        ngaysinh = DateTime.ParseExact(listkq[i, 3], format2, null).ToString("dd/MM/yyyy");
                                    }
                                    else
                                        ngaysinh = listkq[i, 3];
                                    log.InserLog(listkq[i, 0], listkq[i, 1], listkq[i, 2],ngaysinh , listkq[i, 4], listkq[i, 5], listkq[i, 6], listkq[i, 7], listkq[i, 8], tg_vao, tg_ra, tg_tt, listkq[i, 12], listkq[i, 13], listkq[i, 14], listkq[i, 15], listkq[i, 16], listkq[i, 17], kq.maKetQua, kq.maGiaoDich, path, DateTime.Now);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        notifyIcon1.BalloonTipText = "Lỗi phân tích XML: " + ex.ToString();
                        notifyIcon1.ShowBalloonTip(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                // Walks to the innermost exception, so the balloon shows the root cause and not an
                // AggregateException wrapper from a blocking .Result call.
                for (; ex.InnerException != null; ex = ex.InnerException)
                {
                }
                notifyIcon1.BalloonTipText = "Lỗi xử lý XML: " + ex.ToString();
                notifyIcon1.ShowBalloonTip(1000);
            }
            finally
            {
                timer1.Start();
            }
        }

        private void timer2_Tick(object sender, EventArgs e)
        {
            // Stops the 17000 ms timer for the same reason as timer1, and restarts it in finally.
            timer2.Stop();
            try
            {
                #region CheckXML
                // Rows with trangthai_hs 0 still need their error list; the query is keyed by the
                // stored transaction code in maGD.
                DataTable dt = log.LayDataTable("select maGD,ho_ten,ngay_sinh, ma_the, ngay_vao, ma_lk from log where trangthai_hs=0");
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        NhanChiTietLoiHS4210 nhanHSLoi = NhanChiTietLoiHS4210(dt.Rows[i][0].ToString());
                        if (nhanHSLoi != null)
                        {
                            if (nhanHSLoi.maKetQua == "200")
                            {
                                if (nhanHSLoi.dsLoi != null)
                                {
                                    List<DsLoi> dsLoi = nhanHSLoi.dsLoi;
                                    // Codes and descriptions are joined with ';' on both ends, so
                                    // codes E1 and E2 are stored as ";E1;E2;". The row is marked
                                    // "1" only when the call returns 200 and a list is present.
                                    // Otherwise it stays at 0 and is retried on the next tick.
                                    string ma_loi = ";";
                                    string mo_ta_loi = ";";
                                    if (dsLoi != null)
                                    {
                                        for (int j = 0; j < dsLoi.Count; j++)
                                        {
                                            ma_loi = ma_loi + dsLoi[j].maLoi + ";";
                                            mo_ta_loi = mo_ta_loi + dsLoi[j].moTaLoi + ";";
                                        }
                                        log.UpdateCheck(dt.Rows[i][0].ToString(), "1", ma_loi, mo_ta_loi);
                                    }
                                    else
                                    {
                                        log.UpdateCheck(dt.Rows[i][0].ToString(), "1", "", "");
                                    }
                                }

                            }
                        }
                    }
                }
                #endregion
                #region Tim ma HS
                // Rows with trangthai_hs 1 are matched to a gateway record through history lookup
                // by card, name and birth date. A history entry matches when its ngayVao equals
                // the logged admission time in yyyyMMddHHmm form and its maCSKCB equals the first
                // five characters of the user name.
                DataTable dt2 = log.LayDataTable("select maGD,ho_ten,ngay_sinh, ma_the, ngay_vao, ma_lk from log where trangthai_hs=1");
                if (dt2.Rows.Count > 0)
                {
                    for (int i = 0; i < dt2.Rows.Count; i++)
                    {
                        // ngay_vao must come back from the log as a DateTime, otherwise this cast
                        // throws and ends the whole pass.
                        DateTime ngay_vao = (DateTime)dt2.Rows[i][4];
                        string ngayvao = ngay_vao.ToString("yyyyMMddHHmm");
                        KQNhanLichSuKCBBS KQLichSugui = NhanLichSuKCB2018(dt2.Rows[i][3].ToString(), dt2.Rows[i][1].ToString(), dt2.Rows[i][2].ToString());
                        if (KQLichSugui != null)
                        {
                            if (KQLichSugui.dsLichSuKCB2018 != null)
                            {
                                List<DsLichSuKCB2018> dsKQ = KQLichSugui.dsLichSuKCB2018;
                                if (dsKQ != null)
                                {
                                    for (int j = 0; j < dsKQ.Count; j++)
                                    {
                                        if (dsKQ[j] != null)
                                        {
                                            if (dsKQ[j].ngayVao.ToString().Trim()==ngayvao && dsKQ[j].maCSKCB.Trim()==Bientoancuc.User.Substring(0, 5))
                                            {
                                                // The record code is written to the log row that has
                                                // this ma_lk. If several history entries match, each
                                                // write replaces the previous one, so the last match
                                                // wins.
                                                log.UpdateMaHS(dsKQ[j].maHoSo, dt2.Rows[i][5].ToString());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion
                #region Update TrangThai XML 
                // Rows that are both at trangthai_hs 1 and trang_thai 999 get their status
                // refreshed from the record detail by ma_hs.
                DataTable dt3 = log.LayDataTable("select ma_hs from log where trangthai_hs=1 and trang_thai=999");
                if (dt3.Rows.Count > 0)
                {
                    for (int i = 0; i < dt3.Rows.Count; i++)
                    {
                        if (dt3.Rows[i][0] != null)
                        {
                            NhanChiTietHSKCB kq = NhanHSKCBChiTiet(dt3.Rows[i][0].ToString());
                            if (kq != null)
                            {
                                if (kq.maKetQua == "200")
                                {
                                    if (kq.hoSoKCB != null)
                                    {
                                        HoSoKCB ketqua = kq.hoSoKCB;
                                        Xml1 xml1 = ketqua.xml1;
                                        // Each keeps "0" when the response lacks its value.
                                        string thanhtoan = "0";
                                        string tinhtranggui = "0";
                                        string loidulieu = "0";
                                        if (xml1.Xuattoan != null)
                                            thanhtoan = xml1.Xuattoan.ToString();
                                        if (xml1.Tinhtranggui != null)
                                            tinhtranggui = xml1.Tinhtranggui.ToString();
                                        if (xml1.Loidulieu != null)
                                            loidulieu = xml1.Loidulieu.ToString();
                                        log.UpdateTTMaHS(dt3.Rows[i][0].ToString(), tinhtranggui, loidulieu, thanhtoan);

                                    }
                                }
                            }
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                for (; ex.InnerException != null; ex = ex.InnerException)
                {
                }
                notifyIcon1.BalloonTipText = "Lỗi check XML: " + ex.ToString();
                notifyIcon1.ShowBalloonTip(1000);
            }
            finally
            {
                timer2.Start();
            }
        }

        /// <summary>
        /// Sends one lookup with fixed sample data and shows its result code; a null response makes
        /// the message box show the NullReferenceException instead.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
               KQNhanLichSuKCBBS k= NhanLichSuKCB2018("GD4000000000000", "Nguyễn Văn A", "19800101");
                MessageBox.Show(k.maKetQua);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// A shared ASCII encoder, held as a static field.
        /// </summary>
        private static ASCIIEncoding encoding = new ASCIIEncoding();
    }

    
}
