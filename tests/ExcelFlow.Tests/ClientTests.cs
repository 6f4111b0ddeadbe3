/*
 * Runs Client.Send against the local ChatService and checks what ends up in the UI message: its
 * Content, its Icon and the JSON it keeps. Every test calls Host.Start first, so each one sees a
 * new ThisAddIn on which Send reads the ApiData set just before. The tests cover each reply type,
 * the request body, a reply that fails validation, missing settings, HTTP error statuses and an
 * endpoint that refuses the connection.
 */
using ExcelFlow.LLM;
using ExcelFlow.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ExcelFlow.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Sends a single system message to url and returns the message that Send filled in from
        /// the answer.
        /// </summary>
        private static async Task<Message> Send(string url)
        {
            Host.Start();
            Globals.ThisAddIn.ApiData = new ApiData { Url = url, Key = "k", Model = "m" };
            var message = new Message(ChatHelper.ASSISTANT_TO_UI_ROLE, "", true);
            await Client.Send(new List<Message> { new Message(ChatHelper.SYSTEM_TO_API_ROLE, "s") }, message);
            return message;
        }

        private static async Task<Message> Answer(string reply, int status = 200)
        {
            // The await stays inside the using, so the service keeps serving until the reply has
            // been read and is disposed only after that.
            using (var service = new ChatService(reply, status))
            {
                return await Send(service.Url);
            }
        }

        [Fact]
        public async Task EachReplyTypeGivesItsContentAndKeepsTheTrimmedJson()
        {
            string text = "{\"response_type\": \"irrelevant\", \"message\": \"你好\"}";
            // A fenced reply gives its message as Content, while RealContent keeps just the JSON
            // between the outermost braces, without the fence.
            Message answer = await Answer("```json\n" + text + "\n```");
            Assert.Equal(("你好", text), (answer.Content, answer.RealContent));

            Message code = await Answer(ExcelFlowResponseParserTests.CodeReply);
            // A code reply does not show its VBA; instead the message gets the finished text and
            // the OK icon.
            Assert.Equal((Resource.GenerateCodeFinished, StatusIcon.OK), (code.Content, code.Icon));

            Message request = await Answer("{\"response_type\": \"data_request\", \"operation\": \"sum\", \"message\": \"需要数量\", "
                + "\"data_requirements\": [{\"workbook\": {\"name\": \"sales.csv\", \"sheets\": [{\"name\": \"sales\", \"columns\": [\"Quantity\"]}]}}]}");
            // A data request shows its message text with a newline before it and another after it.
            Assert.Equal(Environment.NewLine + "需要数量" + Environment.NewLine, request.Content);
        }

        [Fact]
        public async Task TheRequestCarriesTheModelAndEveryMessageWithItsRole()
        {
            using (var service = new ChatService("{\"response_type\": \"irrelevant\", \"message\": \"x\"}"))
            {
                Host.Start();
                Globals.ThisAddIn.ApiData = new ApiData { Url = service.Url, Key = "k", Model = "gpt-test" };
                // A message that was already answered is sent with its RealContent, not the text
                // shown, which is why the last entry expected below is assistant:{"sent": 1}.
                var answered = new Message(ChatHelper.ASSISTANT_TO_UI_ROLE, "shown") { RealContent = "{\"sent\": 1}" };
                // The second argument is only the message to fill in, so it does not show up in
                // the request's messages.
                await Client.Send(new List<Message>
                {
                    new Message(ChatHelper.SYSTEM_TO_API_ROLE, "规则"),
                    new Message(ChatHelper.USER_TO_API_ROLE, "求和"),
                    answered,
                }, new Message(ChatHelper.ASSISTANT_TO_UI_ROLE, ""));

                JObject body = JObject.Parse(service.LastRequest);
                Assert.Equal("gpt-test", (string)body["model"]);
                Assert.Equal(new[] { "system:规则", "user:求和", "assistant:{\"sent\": 1}" },
                    body["messages"].Select(m => $"{m["role"]}:{m["content"]}"));
            }
        }

        [Fact]
        public async Task AReplyThatDoesNotValidateShowsTheRawText()
        {
            // A code reply that has no vba_code fails validation, so the reply is shown word for
            // word as Content.
            Message answer = await Answer("{\"response_type\": \"code\"}");

            Assert.Equal("{\"response_type\": \"code\"}", answer.Content);
        }

        [Fact]
        public async Task NoSettingsGiveNoApiInfoError()
        {
            // No ApiData is set after Host.Start here, and the test expects Send to stop with an
            // alert message instead of making a request.
            Host.Start();
            var message = new Message(ChatHelper.ASSISTANT_TO_UI_ROLE, "", true);

            await Client.Send(new List<Message>(), message);

            Assert.Equal((Resource.NoApiInfoError, StatusIcon.Alert), (message.Content, message.Icon));
        }

        [Fact]
        public async Task AFailingServiceShowsTheTextOfItsStatus()
        {
            // 401 and 503 each have their own text; any other status falls to OtherStatusError,
            // formatted with 418 and "418".
            Assert.Equal(Resource.KeyIsInvalid, (await Answer("", 401)).Content);
            Assert.Equal(Resource.ServiceOverload, (await Answer("", 503)).Content);
            Message other = await Answer("", 418);
            Assert.Equal((string.Format(Resource.OtherStatusError, 418, "418"), StatusIcon.Alert), (other.Content, other.Icon));
        }

        [Fact]
        public async Task AnUnreachableServiceGivesNetworkConnectError()
        {
            // FreePort hands back a port whose probe has just been stopped, so the connection is
            // refused and Send reports the network error.
            Message message = await Send($"http://127.0.0.1:{ChatService.FreePort()}/v1/chat/completions");

            Assert.Equal(Resource.NetworkConnectError, message.Content);
        }
    }
}
