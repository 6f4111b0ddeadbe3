/*
 * Checks ExcelFlowResponseParser on its own: parsing each reply type, refusing replies that lack a
 * required field, trimming JSON out of surrounding text and formatting a code reply's data
 * mappings. CodeReply is one complete code reply and is shared with the client tests.
 */
using ExcelFlow.LLM;
using Newtonsoft.Json;
using Xunit;

namespace ExcelFlow.Tests
{
    public class ExcelFlowResponseParserTests
    {
        /// <summary>
        /// A complete code reply: VBA text, a description, the workbooks used and the data mappings
        /// down to column names.
        /// </summary>
        public const string CodeReply = "{\"response_type\": \"code\", \"vba_code\": \"Sub Main()\\nEnd Sub\", \"metadata\": {\"description\": \"求和\", "
            + "\"workbooks\": [{\"workbook\": \"sales.csv\", \"sheets\": [\"sales\"]}], "
            + "\"data_mappings\": [{\"workbook\": {\"name\": \"sales.csv\", \"sheets\": [{\"name\": \"sales\", \"columns\": [\"Product\", \"Quantity\"]}]}}]}}";

        [Fact]
        public void EachReplyTypeParsesWithItsFields()
        {
            Assert.Equal("你好", ExcelFlowResponseParser.Parse("{\"response_type\": \"irrelevant\", \"message\": \"你好\"}").Message);
            Assert.Equal("Sub Main()\nEnd Sub", ExcelFlowResponseParser.Parse(CodeReply).VbaCode);
            // The response_type is written in capitals here and still parses as DataRequest, so
            // the type is matched without regard to case.
            var request = ExcelFlowResponseParser.Parse("{\"response_type\": \"DATA_REQUEST\", \"operation\": \"sum\", "
                + "\"data_requirements\": [{\"workbook\": {\"name\": \"sales.csv\", \"sheets\": [{\"name\": \"sales\", \"columns\": [\"Quantity\"]}]}}]}");
            Assert.Equal(ResponseType.DataRequest, request.ResponseType);
            Assert.Equal("Quantity", request.DataRequirements[0].Workbook.Sheets[0].Columns[0]);
        }

        [Theory]
        [InlineData("{\"response_type\": \"irrelevant\"}")]
        [InlineData("{\"response_type\": \"code\", \"vba_code\": \"Sub Main()\\nEnd Sub\"}")]
        [InlineData("{\"response_type\": \"code\", \"vba_code\": \"x\", \"metadata\": {\"data_mappings\": [{\"workbook\": {\"name\": \"a\", \"sheets\": [{\"name\": \"s\"}]}}]}}")]
        [InlineData("{\"response_type\": \"code\", \"vba_code\": \"x\", \"metadata\": {\"data_mappings\": [{\"workbook\": {\"sheets\": []}}]}}")]
        [InlineData("{\"response_type\": \"code\", \"vba_code\": \"x\", \"metadata\": {\"data_mappings\": [{\"workbook\": {\"name\": \"a\"}}]}}")]
        [InlineData("{\"response_type\": \"data_request\", \"data_requirements\": [{}]}")]
        [InlineData("{\"response_type\": \"data_request\", \"operation\": \"sum\", \"data_requirements\": []}")]
        [InlineData("{\"response_type\": \"chart\", \"message\": \"x\"}")]
        public void AReplyWithoutItsRequiredFieldsIsRefused(string json)
        {
            // ThrowsAny also accepts subclasses of JsonException, so the parser may raise a more
            // specific JSON error.
            Assert.ThrowsAny<JsonException>(() => ExcelFlowResponseParser.Parse(json));
        }

        [Fact]
        public void TrimJsonKeepsTheOutermostBraces()
        {
            // The text from the first "{" to the last "}" is kept, so the nested braces stay and
            // the code fence drops away.
            Assert.Equal("{\"a\": {\"b\": 1}}", ExcelFlowResponseParser.TrimJson("```json\n{\"a\": {\"b\": 1}}\n```"));
            // Text without braces comes back unchanged.
            Assert.Equal("no json", ExcelFlowResponseParser.TrimJson("no json"));
        }

        [Fact]
        public void TheMappingsTextListsWorkbookSheetAndColumns()
        {
            // The expected text uses CRLF and is converted to Environment.NewLine, so the check
            // does not depend on the platform. The format is "$$Workbook:", then "-- Sheet:" and
            // then "  -*" with the columns joined by ", ".
            Assert.Equal("$$Workbook: sales.csv\r\n-- Sheet: sales\r\n  -* Product, Quantity".Replace("\r\n", System.Environment.NewLine),
                ExcelFlowResponseParser.GetDataMappingsString(ExcelFlowResponseParser.Parse(CodeReply)));
            // A reply with no metadata gives an empty string rather than null.
            Assert.Equal(string.Empty, ExcelFlowResponseParser.GetDataMappingsString(
                ExcelFlowResponseParser.Parse("{\"response_type\": \"irrelevant\", \"message\": \"x\"}")));
        }
    }
}
