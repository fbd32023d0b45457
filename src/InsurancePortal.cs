using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using HtmlAgilityPack;

namespace SendXML
{
    /// <summary>
    /// Client of the social-insurance portal at Bientoancuc.urlportal: the facility's sign-in, the
    /// sign-in itself, and the card lookup page that the socket listener answers from.
    /// </summary>
    public static class InsurancePortal
    {
        /// <summary>
        /// The facility's sign-in for user as the portal keeps it: user and pass encrypted, and
        /// the key in encry.
        /// </summary>
        public static async Task<CaptchaResul> Info(string user)
        {
            using (HttpClient client = new HttpClient())
            {
                client.BaseAddress = new Uri(Bientoancuc.urlportal);
                HttpResponseMessage response = await client.GetAsync("api/info?user=" + HttpUtility.UrlEncode(user));
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsAsync<CaptchaResul>();
            }
        }

        /// <summary>
        /// TripleDES keyed by the MD5 of key (ECB, PKCS7); text is base64, the result UTF-8.
        /// </summary>
        public static string Decrypt(string key, string text)
        {
            using (MD5 md5 = MD5.Create())
            using (TripleDES des = TripleDES.Create())
            {
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                byte[] data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Signs in with the portal's form and returns the session cookie, or "" when the portal
        /// sets none, as for a wrong password.
        /// </summary>
        public static async Task<string> AutoLoginApi(string user, string pass, bool remember)
        {
            Uri portal = new Uri(Bientoancuc.urlportal);
            CookieContainer cookies = new CookieContainer();
            using (HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = cookies }))
            {
                Dictionary<string, string> form = new Dictionary<string, string>();
                form.Add("username", user);
                form.Add("password", pass);
                form.Add("remember", remember.ToString());
                await client.PostAsync(new Uri(portal, "login"), new FormUrlEncodedContent(form));
                return cookies.GetCookieHeader(portal);
            }
        }

        /// <summary>
        /// The portal's card lookup page as a table: its header cells are the columns, and each
        /// row of cells is one card.
        /// </summary>
        public static async Task<DataTable> GetBHYTGD(string cookie, string maThe)
        {
            using (HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false }))
            {
                client.BaseAddress = new Uri(Bientoancuc.urlportal);
                client.DefaultRequestHeaders.Add("Cookie", cookie);
                HtmlDocument page = new HtmlDocument();
                page.LoadHtml(await client.GetStringAsync("tracuu?maThe=" + HttpUtility.UrlEncode(maThe)));
                DataTable dt = new DataTable();
                foreach (HtmlNode th in page.DocumentNode.SelectNodes("//table//th"))
                    dt.Columns.Add(HtmlEntity.DeEntitize(th.InnerText).Trim());
                foreach (HtmlNode tr in page.DocumentNode.SelectNodes("//table//tr[td]") ?? Enumerable.Empty<HtmlNode>())
                    dt.Rows.Add(tr.SelectNodes("td").Select(td => (object)HtmlEntity.DeEntitize(td.InnerText).Trim()).ToArray());
                return dt;
            }
        }
    }
}
