/*
 * Models the JSON object the prompts ask the model to return, and converts it to and from text.
 * Client first cuts the reply to its outer braces with TrimJson. Parse then deserializes it, with
 * ResponseTypeConverter mapping the snake_case response_type onto ResponseType. Validate throws a
 * JsonException when the fields that type requires are absent. Serialize applies the same checks
 * before writing, and GetDataMappingsString renders a code response's column mappings as a plain
 * text list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExcelFlow.LLM
{
    /// <summary>
    /// This is the root of the reply; which members must be present depends on ResponseType, as
    /// enforced by Validate.
    /// </summary>
    public class ExcelFlowResponse
    {
        /// <summary>
        /// This property is read and written through ResponseTypeConverter, which Parse and
        /// Serialize register in their settings.
        /// </summary>
        [JsonProperty("response_type")]
        public ResponseType ResponseType { get; set; }

        /// <summary>
        /// Required for code responses, where it must be non-empty.
        /// </summary>
        [JsonProperty("vba_code")]
        public string VbaCode { get; set; }

        [JsonProperty("metadata")]
        public ResponseMetadata Metadata { get; set; }

        // 数据需求清单（用于data_request）
        [JsonProperty("data_requirements")]
        public List<DataRequirement> DataRequirements { get; set; }

        // 数据请求的操作类型（如 "add_column", "refresh_data"）
        [JsonProperty("operation")]
        public string Operation { get; set; }

        // 无关回复的消息内容
        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// For a code response: the task description, the workbooks and sheets the code touches, and
    /// the columns it uses.
    /// </summary>
    public class ResponseMetadata
    {
        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("workbooks")]
        public List<WorkbookMetadata> Workbooks { get; set; }

        [JsonProperty("data_mappings")]
        public List<DataMapping> DataMappings { get; set; }
    }

    public class WorkbookMetadata
    {
        [JsonProperty("workbook")]
        public string WorkbookName { get; set; }

        [JsonProperty("sheets")]
        public List<string> Sheets { get; set; }

        /// <summary>
        /// Example: Book1 with sheets Sheet1 and Sheet2 gives "Book1: Sheet1, Sheet2". Sheets must
        /// be non-null here for string.Join.
        /// </summary>
        public override string ToString()
        {
            return $"{WorkbookName}: {string.Join(", ", Sheets)}";
        }
    }

    /// <summary>
    /// Requirements and mappings share the same workbook, sheets and columns shape as separate
    /// classes, used by data_request and code responses respectively.
    /// </summary>
    public class DataRequirement
    {
        [JsonProperty("workbook")]
        public WorkbookRequirement Workbook { get; set; }
    }

    public class WorkbookRequirement
    {
        [JsonProperty("name")]
        public string WorkbookName { get; set; }

        [JsonProperty("sheets")]
        public List<SheetRequirement> Sheets { get; set; }
    }

    public class SheetRequirement
    {
        [JsonProperty("name")]
        public string SheetName { get; set; }

        [JsonProperty("columns")]
        public List<string> Columns { get; set; }
    }

    public class DataMapping
    {
        [JsonProperty("workbook")]
        public WorkbookMapping Workbook { get; set; }
    }

    public class WorkbookMapping
    {
        [JsonProperty("name")]
        public string WorkbookName { get; set; }

        [JsonProperty("sheets")]
        public List<SheetMapping> Sheets { get; set; }
    }

    public class SheetMapping
    {
        [JsonProperty("name")]
        public string SheetName { get; set; }

        // 关键列清单（列头名称）
        [JsonProperty("columns")]
        public List<string> Columns { get; set; }
    }

    // 解析器
    public static class ExcelFlowResponseParser
    {
        // 解析JSON为响应对象
        public static ExcelFlowResponse Parse(string json)
        {
            // Unknown JSON members and nulls are ignored, so extra fields from the model do not
            // fail the parse; only the checks in Validate do.
            var settings = new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
                Converters = { new ResponseTypeConverter() } // 自定义枚举转换器
            };

            var response = JsonConvert.DeserializeObject<ExcelFlowResponse>(json, settings);
            // Validate runs after deserializing, so a well-formed object that lacks its type's
            // fields still throws JsonException.
            Validate(response);
            return response;
        }

        // 修剪多余的 JSON
        public static string TrimJson(string input)
        {
            // Keeps everything from the first '{' to the last '}' inclusive, so Here: {"a":1} Done
            // becomes {"a":1}. Text lacking either brace is returned unchanged, and Parse then
            // fails on it.
            int start = input.IndexOf('{');
            int end = input.LastIndexOf('}');

            if (start == -1 || end == -1)
            {
                return input;
            }

            return input.Substring(start, end - start + 1);
        }

        // 序列化响应对象为JSON（含枚举格式化）
        public static string Serialize(ExcelFlowResponse response)
        {
            // Output is indented with nulls omitted, and the converter writes response_type back
            // in its snake_case form.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented,
                Converters = { new ResponseTypeConverter() } // 应用相同转换器
            };

            // Validation comes first, so an incomplete object throws instead of producing JSON
            // that Parse would reject.
            Validate(response);
            return JsonConvert.SerializeObject(response, settings);
        }

        // 格式化数据映射清单
        public static string GetDataMappingsString(ExcelFlowResponse response)
        {
            // Returns an empty string when the response, its metadata or its mapping list is
            // missing or empty.
            if (response?.Metadata?.DataMappings == null ||
                !response.Metadata.DataMappings.Any())
            {
                return string.Empty;
            }

            var sb = new System.Text.StringBuilder();

            // Example: one mapping for Book1 whose Sheet1 has columns Qty and Price yields
            // "$$Workbook: Book1", "-- Sheet: Sheet1" and "  -* Qty, Price". Every mapping is then
            // followed by a blank line.
            foreach (var mapping in response.Metadata.DataMappings)
            {
                sb.AppendLine($"$$Workbook: {mapping.Workbook?.WorkbookName ?? "N/A"}");

                var sheets = mapping.Workbook?.Sheets;
                if (sheets != null)
                {
                    foreach (var sheet in sheets)
                    {
                        sb.AppendLine($"-- Sheet: {sheet.SheetName ?? "N/A"}");

                        // A non-null, non-empty column list is joined with commas; otherwise a No
                        // Columns line keeps the sheet listed.
                        if (sheet.Columns is { } columns && columns.Any())
                        {
                            sb.AppendLine($"  -* {string.Join(", ", sheet.Columns)}");
                        }
                        else
                        {
                            sb.AppendLine("  No Columns");
                        }
                    }
                }
                sb.AppendLine();
            }

            // TrimEnd drops the blank line and newline left after the last mapping.
            return sb.ToString().TrimEnd();
        }

        // 验证逻辑
        static void Validate(ExcelFlowResponse response)
        {
            // Rules: irrelevant needs Message. code needs VbaCode and Metadata. data_request needs
            // a non-empty DataRequirements and Operation. No object at all (empty text, null) is an
            // unknown type.
            switch (response?.ResponseType)
            {
                case ResponseType.Irrelevant:
                    if (string.IsNullOrEmpty(response.Message))
                    {
                        throw new JsonException("Message is required for irrelevant response");
                    }
                    break;

                case ResponseType.Code:
                    if (string.IsNullOrEmpty(response.VbaCode) ||
                        response.Metadata == null)
                    {
                        throw new JsonException("Missing required fields for code response");
                    }

                    // Mappings are optional for a code response; only a list that is present gets
                    // checked.
                    if (response.Metadata?.DataMappings is { } mappings)
                    {
                        Validate(mappings);
                    }
                    break;

                case ResponseType.DataRequest:
                    if (response.DataRequirements == null ||
                        !response.DataRequirements.Any() ||
                        string.IsNullOrEmpty(response.Operation))
                    {
                        throw new JsonException("Incomplete data request parameters");
                    }
                    break;

                default:
                    throw new JsonException("Unknown response type");
            }
        }

        /// <summary>
        /// Called only for a code response's mappings. An empty Sheets list passes, and sheet names
        /// are not checked.
        /// </summary>
        static void Validate(List<DataMapping> mappings)
        {
            // Every mapping needs a workbook name and a sheets list, and every listed sheet needs
            // at least one column.
            foreach (var mapping in mappings)
            {
                // If Workbook is null, the name test fails first and short-circuits, so Sheets is
                // never read on a null Workbook.
                if (string.IsNullOrEmpty(mapping.Workbook?.WorkbookName) || mapping.Workbook.Sheets == null)
                {
                    throw new JsonException("Invalid data mapping workbook");
                }

                foreach (var sheet in mapping.Workbook.Sheets)
                {
                    if (sheet.Columns == null || !sheet.Columns.Any())
                    {
                        throw new JsonException("Sheet missing column requirements");
                    }
                }
            }
        }
    }

    // 自定义枚举转换器，在C#中不好定义的枚举值 可以自定义实现 双向转换
    // 自定义转换器类就是负责枚举值的序列化和反序列化
    public class ResponseTypeConverter : JsonConverter
    {
        // 序列化和反序列化需要重写的方法一


        public override bool CanConvert(Type objectType)
        {
            // 检查是不是想反序列化的类型
            return objectType == typeof(ResponseType);
        }

        // 序列化和反序列化需要重写的方法二

        // 将文本转为枚举类型对应的值
        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            // The token is read as a string and lowercased, so "Code" and "CODE" map like "code".
            // Any other text throws, and Parse's caller sees that as a failed parse.
            string value = serializer.Deserialize<string>(reader);
            switch (value.ToLower())
            {
                case "irrelevant": return ResponseType.Irrelevant;
                case "code": return ResponseType.Code;
                case "data_request": return ResponseType.DataRequest;
                //无法识别时 抛出异常
                default: throw new JsonException($"Unknown response type: {value}");
            }
        }

        // 序列化和反序列化需要重写的方式三

        // 将枚举值转为文本
        public override void WriteJson(
            JsonWriter writer,
            object value,
            JsonSerializer serializer)
        {
            // 从外界传进来的枚举类型对象
            var enumValue = (ResponseType)value;
            string name;
            // This is the inverse of ReadJson; an enum value without a case here throws
            // ArgumentOutOfRangeException.
            switch (enumValue)
            {
                case ResponseType.Irrelevant: name = "irrelevant"; break;
                case ResponseType.Code: name = "code"; break;
                case ResponseType.DataRequest: name = "data_request"; break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
            writer.WriteValue(name);
        }
    }
}
