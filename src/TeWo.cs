/*
 * Talks to an HTTP JSON API with WebClient. Login posts a username and password and deserializes
 * the returned token object. GetSales logs in again on every call, then downloads the beverage
 * sales export for one device and date range, sending that token as a bearer header. Send and Get
 * share URL joining and header setup: Send turns failures into a message in its error output,
 * while Get only returns null, which GetSales turns into the same no-connection message. Every
 * request and response body written to the log first passes through SanitizeForLog, which masks
 * values under the key names in SensitiveFieldNames, matched without regard to case.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.ZennoRa.Models;
using Resto.Front.Api.ZennoRa.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Resto.Front.Api.ZennoRa
{
    public class TeWo
    {
        private static readonly PluginLogger _logger = new PluginLogger("TeWo");

        // Ключи, чьи значения не должны попадать в логи
        private static readonly HashSet<string> SensitiveFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "password",
            "token",
            "jwt",
            "access_key",
            "card_num",
            "card_number",
            "cvv"
        };

        /// <summary>
        /// Base address; a trailing slash is trimmed when URLs are built, so it may be given with
        /// or without one.
        /// </summary>
        private readonly string server;

        /// <summary>
        /// Credentials used by GetSales for its own login; Login itself takes them as arguments.
        /// </summary>
        private readonly string login;

        private readonly string password;

        public TeWo(string server, string login, string password)
        {
            this.server = server;
            this.login = login;
            this.password = password;
        }

        /// <summary>
        /// Returns null with a non-empty error when the request fails or throws, and sets error to
        /// null on success. A null token is passed to Send, so no Authorization header is added and
        /// a JSON error body can be reported as bad credentials.
        /// </summary>
        public LoginResponse Login(string login, string password, out string error)
        {
            try
            {
                var request = new LoginRequest()
                {
                    Username = login,
                    Password = password
                };
                var response = Send(request, "POST", "/api/login", null, out error);
                if (!string.IsNullOrEmpty(error)) // возникли ошибки
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<LoginResponse>(response);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on login", ex);
                error = ex.Message;
            }
            return null;
        }

        public List<TewoSale> GetSales(DateTime from, DateTime to, string device_id, out string error)
        {
            // A fresh login on each call; the token is not kept between calls.
            var token = Login(login, password, out error);
            if (!string.IsNullOrEmpty(error)) // возникли ошибки
            {
                return null;
            }

            // Both bounds are sent as written, to the second, with no zone or offset.
            var url = $"/api/data/beverages/export1s_extended/" +
                      $"?device_date__gte={from.ToString("yyyy-MM-ddTHH:mm:ss")}" +
                      $"&device_date__lte={to.ToString("yyyy-MM-ddTHH:mm:ss")}" +
                      $"&device__id={device_id}";

            // Only the token field of the login result is used; jwt and access_key are ignored
            // here.
            var response = Get(url, token.token);
            if (response == null) // запрос продаж не удался
            {
                error = "Отсутствует подключение по указанному адресу";
                return null;
            }

            return JsonConvert.DeserializeObject<List<TewoSale>>(response);
        }

        private string Send(object request, string method, string path, string token, out string error)
        {
            // Joins base and path with exactly one slash: base "a/" and path "/api/login" give
            // "a/api/login".
            var url = $"{server.TrimEnd('/')}/{path.TrimStart('/')}";
            var data = JsonConvert.SerializeObject(request);
            try
            {
                _logger.Info($"{method} to URL: {url}");
                _logger.Info($"Request: {SanitizeForLog(data)}");
                using (var httpClient = new WebClient())
                {
                    httpClient.Headers.Add("Content-Type", "application/json");

                    if (!string.IsNullOrEmpty(token)) // если есть токен - добавляем к заголовку
                    {
                        httpClient.Headers.Add("Authorization", $"Bearer {token}");
                    }

                    // UTF-8 is used both to encode the JSON body and to decode the response
                    // string.
                    httpClient.Encoding = Encoding.UTF8;

                    // UploadString sends the body with the given verb and throws WebException on a
                    // non-success status, which the first catch handles.
                    var response = httpClient.UploadString(url, method, data);
                    _logger.Info($"Response: {SanitizeForLog(response)}");
                    error = null;
                    return response;
                }
            }
            catch (WebException webException)
            {
                _logger.Warn($"WebException on request", webException);
                var responseBody = ReadResponseBody(webException);
                if (!string.IsNullOrEmpty(responseBody))
                {
                    _logger.Info($"WebException response: {SanitizeForLog(responseBody)}");
                    // A JSON error body on a call without a token, which is how Login calls, is
                    // reported as wrong credentials. Any other web failure is reported as no
                    // connection to the address. This includes HTTP errors with a non-JSON or
                    // empty body, and any error on a call that carries a token.
                    if (responseBody.StartsWith("{") && token == null)
                    {
                        error = "Логин логин/пароль указаны неверно";
                        return null;
                    }
                }
                error = "Отсутствует подключение по указанному адресу";
                return null;
            }
            catch (Exception ex)
            {
                // Other exceptions pass their own message on as the error.
                _logger.Error($"Error on send request", ex);
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Same request setup as Send, but a GET through DownloadString; returns the body on
        /// success and null on any failure, with no error text for the caller.
        /// </summary>
        private string Get(string path, string token)
        {
            var url = $"{server.TrimEnd('/')}/{path.TrimStart('/')}";
            try
            {
                _logger.Info($"GET to URL: {url}");
                using (var httpClient = new WebClient())
                {
                    httpClient.Headers.Add("Content-Type", "application/json");

                    if (!string.IsNullOrEmpty(token)) // если есть токен - добавляем к заголовку
                    {
                        httpClient.Headers.Add("Authorization", $"Bearer {token}");
                    }

                    httpClient.Encoding = Encoding.UTF8;

                    var response = httpClient.DownloadString(url);
                    _logger.Info($"Response: {SanitizeForLog(response)}");
                    return response;
                }
            }
            catch (WebException webException)
            {
                _logger.Warn($"WebException on request", webException);
                var responseBody = ReadResponseBody(webException);
                if (!string.IsNullOrEmpty(responseBody))
                {
                    _logger.Info($"WebException response: {SanitizeForLog(responseBody)}");
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on send request", ex);
                return null;
            }
        }

        private static string ReadResponseBody(WebException webException)
        {
            try
            {
                // Response is null when there was no server reply at all, for example when the
                // connection itself failed, and then there is no body to read.
                using (var stream = webException.Response?.GetResponseStream())
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to read the body is logged and treated as no body, so the caller's own
                // error handling still runs.
                _logger.Warn("Error on read WebException response", ex);
                return null;
            }
        }

        /// <summary>
        /// Заменяет значения чувствительных полей (логины, пароли, токены) на маркеры перед записью в лог.
        /// </summary>
        private static string SanitizeForLog(string json)
        {
            // Null and empty strings are returned as they are.
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }

            try
            {
                var token = JToken.Parse(json);
                MaskSensitiveValues(token);
                // Re-serialized compactly without indentation. Example:
                // {"username":"u","password":"p"} is logged as
                // {"username":"u","password":"<set>"}.
                return token.ToString(Formatting.None);
            }
            catch (JsonException)
            {
                // не JSON
                return $"<not JSON, {json.Length} chars hidden>";
            }
        }

        /// <summary>
        /// Walks objects and arrays recursively. A sensitive key whose value is itself an object or
        /// array is not masked as a whole; only the sensitive keys inside it are. Primitive array
        /// items have no key and are left unchanged.
        /// </summary>
        private static void MaskSensitiveValues(JToken node)
        {
            if (node is JObject obj)
            {
                foreach (var prop in obj.Properties().ToList())
                {
                    if (prop.Value is JObject || prop.Value is JArray)
                    {
                        MaskSensitiveValues(prop.Value);
                    }
                    else if (SensitiveFieldNames.Contains(prop.Name))
                    {
                        var value = prop.Value.Type == JTokenType.Null ? null : prop.Value.ToString();
                        // Only whether a value was present is kept: null or empty becomes
                        // "<empty>", and anything else, such as a number, becomes "<set>".
                        prop.Value = string.IsNullOrEmpty(value) ? "<empty>" : "<set>";
                    }
                }
            }
            else if (node is JArray arr)
            {
                foreach (var item in arr)
                {
                    MaskSensitiveValues(item);
                }
            }
        }
    }
}
