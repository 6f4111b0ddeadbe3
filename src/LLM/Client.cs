/*
 * Sends a chat history in the chat completions JSON format and writes the outcome into newMessage,
 * which the chat shows. Send takes the endpoint, key and model from the add-in's ApiData and posts
 * the earlier messages in one non-streamed request. The reply text is cut to its outermost JSON
 * object and kept as RealContent, so later requests resend it. It is then parsed by
 * ExcelFlowResponseParser, and the response type decides the shown text and icon. Missing
 * settings, HTTP status errors, connection failures, timeouts, bad URLs and non-JSON bodies end as
 * a readable message with the alert icon.
 */
using ExcelFlow.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ExcelFlow.LLM
{
    public class Client
    {
        private class ChatCompletionsResponse
        {
            public Choice[] choices { get; set; }
        }

        private class Choice
        {
            public Delta delta { get; set; }
        }

        private class Delta
        {
            public string content { get; set; }
        }

        public async static Task Send(List<Message> oldMessages, Message newMessage)
        {
            try
            {
                ApiData apiData = Globals.ThisAddIn.ApiData;
                // If any setting is missing, Send stops before building a request, and the error
                // text goes into the message itself.
                if (apiData is null || string.IsNullOrEmpty(apiData.Url) ||
                    string.IsNullOrEmpty(apiData.Key) || string.IsNullOrEmpty(apiData.Model))
                {
                    newMessage.Content = Resource.NoApiInfoError;
                    newMessage.ShowAlert();
                    return;
                }

                string url = apiData.Url;
                string key = apiData.Key;
                string model = apiData.Model;

                // ServicePointManager is process-wide, so this protocol choice also applies to
                // every other connection the add-in makes.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Only oldMessages are sent, and newMessage is just the slot for the reply. Where
                // RealContent is set, it replaces Content, so earlier replies go back as their raw
                // JSON rather than their status text.
                string requestbody = JsonConvert.SerializeObject(new
                {
                    model,
                    messages = oldMessages.Select(
                        message => new { role = message.Role, content = message.RealContent ?? message.Content }
                    ).ToArray(),
                    stream = false,
                    temperature = 0.5
                });

                // Content is cleared before the request so each branch below starts from empty
                // text; the Irrelevant branch appends to it.
                newMessage.Content = "";
                using (var client = new HttpClient())
                {
                    // After 300 seconds PostAsync throws TaskCanceledException, which is caught at
                    // the end of Send.
                    client.Timeout = TimeSpan.FromSeconds(300);
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + key);

                    using (var content = new StringContent(requestbody, Encoding.UTF8, "application/json"))
                    using (var res = await client.PostAsync(url, content))
                    {
                        if (!res.IsSuccessStatusCode)
                        {
                            ResponseError(res.StatusCode, newMessage);
                            newMessage.ShowAlert();
                            return;
                        }

                        string originalResponse = await res.Content.ReadAsStringAsync();
                        // This reads choices[0].message.content. A body that is not JSON throws
                        // JsonReaderException, which is reported as an invalid key.
                        string response = Newtonsoft.Json.Linq.JObject.Parse(originalResponse)["choices"]?[0]?["message"]?["content"]?.ToString();
                        response = ExcelFlowResponseParser.TrimJson(response);
                        // RealContent is stored before parsing, so the trimmed text is resent as
                        // the assistant's turn even when parsing fails.
                        newMessage.RealContent = response;

                        try
                        {
                            ExcelFlowResponse excelFlowResponse = ExcelFlowResponseParser.Parse(response);
                            switch (excelFlowResponse.ResponseType)
                            {
                                case ResponseType.Irrelevant:
                                    newMessage.HideAllIcon();
                                    // Each loop appends one character with a short pause, so the
                                    // answer appears gradually, one Content update per character.
                                    foreach (var c in excelFlowResponse.Message)
                                    {
                                        newMessage.Content += c;
                                        await Task.Delay(1);
                                    }
                                    break;
                                case ResponseType.Code:
                                    newMessage.Content = Resource.GenerateCodeFinished;
                                    newMessage.ShowOK();
                                    break;
                                case ResponseType.DataRequest:
                                    newMessage.HideAllIcon();
                                    // Only the message is shown here; the requirements and
                                    // operation stay in RealContent.
                                    newMessage.Content = Environment.NewLine + excelFlowResponse.Message + Environment.NewLine;
                                    break;
                            }
                        }
                        catch
                        {
                            // Validation failures and malformed JSON land here, and the raw
                            // trimmed reply is shown without an icon.
                            newMessage.HideAllIcon();
                            newMessage.Content = response;
                        }
                    }
                }
            }
            catch (HttpRequestException e)
            {
                ResponseError(e, newMessage);
                newMessage.ShowAlert();
            }
            catch (JsonReaderException)
            {
                newMessage.Content = Resource.KeyIsInvalid;
                newMessage.ShowAlert();
            }
            catch (TaskCanceledException)
            {
                newMessage.Content = "请求超时，本地资源可能不足或者 API 接口缓慢";
                newMessage.ShowAlert();
            }
            catch (UriFormatException)
            {
                newMessage.Content = Resource.InvalidUrl;
                newMessage.ShowAlert();
            }
        }

        private static void ResponseError(HttpStatusCode statusCode, Message message)
        {
            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                    message.Content = Resource.KeyIsInvalid;
                    break;
                case HttpStatusCode.NotFound:
                    message.Content = Resource.InvalidUrl;
                    break;
                case HttpStatusCode.BadRequest:
                    message.Content = Resource.InvalidParameters;
                    break;
                case HttpStatusCode.ServiceUnavailable:
                    message.Content = Resource.ServiceOverload;
                    break;
                default:
                    // Example: status 500 is formatted with 500 and "InternalServerError".
                    message.Content = string.Format(Resource.OtherStatusError,
                        (int)statusCode, statusCode.ToString());
                    break;
            }
        }

        private static void ResponseError(HttpRequestException exception, Message message)
        {
            // This test runs first, so any message containing WinHttpConnect is reported as a bad
            // URL whatever the inner exception is.
            if (exception.Message.Contains("WinHttpConnect"))
            {
                message.Content = Resource.InvalidUrl;
                return;
            }

            // .NET Framework's handler fails to connect with a WebException, Mono's with a SocketException.
            if (exception.InnerException is WebException webException &&
                webException.Status == WebExceptionStatus.ConnectFailure ||
                exception.InnerException is System.Net.Sockets.SocketException)
            {
                // Reached for a WebException whose status is ConnectFailure, or for any
                // SocketException, because && binds tighter than ||.
                message.Content = Resource.NetworkConnectError;
                return;
            }

            // Any other failure shows the generic prefix followed by the exception's own text.
            message.Content = Resource.RequestFailed + exception.Message;
        }
    }
}
