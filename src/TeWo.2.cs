using Newtonsoft.Json;
using Resto.Front.Api.ZennoRa.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Text;
using Resto.Front.Api.ZennoRa.Logger;

namespace Resto.Front.Api.ZennoRa
{
    /// <summary>
    /// Client for the telemetry service. Each GetSales call logs in again with the stored
    /// credentials.
    /// </summary>
    public class TeWo
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(TeWo));
        private string server;
        private string login;
        private string password;

        public TeWo(string server, string login, string password)
        {
            this.server = server;
            this.login = login;
            this.password = password;
            // This callback is process-wide, so it applies to every HTTPS request in the process,
            // and each new instance sets it again. It accepts a certificate only when there are no
            // policy errors.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, cert, chain, ssl) => ssl == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns null with error set on failure. The parameters are sent, not the fields.
        /// </summary>
        public LoginResponse Login(string login, string password, out string error)
        {
            try
            {
                var response_json = Send(new { login, password }, "POST", "/api/login", null, out error);
                if (!String.IsNullOrEmpty(error))
                    return null;

                var response = JsonConvert.DeserializeObject<LoginResponse>(response_json);
                return response;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        public List<TewoSale> GetSales(DateTime from, DateTime to, string device_id, out string error)
        {
            var response = Login(login, password, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            // Both bounds are inclusive (gte/lte) and are sent to the second with no time zone
            // offset.
            var sales_str = Get("/api/data/beverages/export1s_extended/?device_date__gte=" + from.ToString("yyyy-MM-ddTHH:mm:ss") +
                "&device_date__lte=" + to.ToString("yyyy-MM-ddTHH:mm:ss") +
                "&device__id=" + device_id, response.token);
            return JsonConvert.DeserializeObject<List<TewoSale>>(sales_str);
        }

        /// <summary>
        /// Sends request as a JSON body with the given method. Returns the body, or null with error
        /// set.
        /// </summary>
        private string Send(object request, string method, string path, string token, out string error)
        {
            try
            {
                var json = JsonConvert.SerializeObject(request);
                var url = $"{server.TrimEnd('/')}/{path.TrimStart('/')}";
                using (var webClient = new WebClient())
                {
                    webClient.Headers.Add("Content-Type", "application/json");
                    if (!String.IsNullOrEmpty(token))
                        webClient.Headers.Add("Authorization", "Bearer " + token);
                    // UTF-8 applies both to the body sent and to the response read.
                    webClient.Encoding = UTF8Encoding.UTF8;
                    _logger.Info(url, nameof(Send));
                    var result = webClient.UploadString(url, method, json);
                    error = null;
                    return result;
                }
            }
            catch (WebException webEx)
            {
                var responseStream = webEx.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    var responseString = new StreamReader(responseStream).ReadToEnd();
                    _logger.Info(responseString, nameof(Send));
                    // A JSON body on a call that carried a token is reported to the caller as a
                    // credentials error.
                    if (responseString.StartsWith("{") && token != null)
                    {
                        error = "Логин логин/пароль указаны неверно";
                        return null;
                    }

                    error = responseString;
                }
                error = "Отсутствует подключение по указанному адресу";
                _logger.Info(webEx.ToString(), nameof(Send));
                return null;
            }
            catch (Exception ex)
            {
                _logger.Info(ex.ToString(), nameof(Send));
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Never throws. Every failure is logged and returns null with no error text.
        /// </summary>
        private string Get(string path, string token)
        {
            try
            {
                var url = $"{server.TrimEnd('/')}/{path.TrimStart('/')}";
                _logger.Info(url, nameof(Get));
                using (var webClient = new WebClient())
                {
                    webClient.Headers.Add("Content-Type", "application/json");
                    if (!String.IsNullOrEmpty(token))
                        webClient.Headers.Add("Authorization", "Bearer " + token);
                    webClient.Encoding = UTF8Encoding.UTF8;
                    var result = webClient.DownloadString(url);
                    _logger.Info(result, nameof(Get));
                    return result;
                }
            }
            catch (WebException webEx)
            {
                var responseStream = webEx.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    var responseString = new StreamReader(responseStream).ReadToEnd();
                    _logger.Info(responseString, nameof(Get));
                    return null;
                }
                _logger.Info(webEx.ToString(), nameof(Get));
                return null;
            }
            catch (Exception ex)
            {
                _logger.Info(ex.ToString(), nameof(Get));
                return null;
            }
        }
    }
}
