/*
 * Defines the JSON outcome of service calls, its error codes, and one request and response pair. A
 * request validates itself through OperationResult.Require, which turns each empty required value
 * into a message. Messages stay out of the JSON, while Result and ErrorCodes, filled through
 * HelpersTools, are written.
 */
using System.Collections.Generic;
using Entities.Common;
using Newtonsoft.Json;

namespace Entities
{
    /// <summary>
    /// The outcome of a service call; MVC writes it with ToString(), as JSON.
    /// </summary>
    public class OperationResult
    {
        /// <summary>
        /// Starts true, so a result counts as a success until something sets it false.
        /// </summary>
        public bool Result { get; set; } = true;
        public List<ErrorCode> ErrorCodes { get; set; } = new List<ErrorCode>();
        [JsonIgnore]
        public List<string> Messages { get; } = new List<string>();
        [JsonIgnore]
        public bool IsOk
        {
            get => Result && Messages.Count == 0;
        }

        /// <summary>A failed result when any of the required values is empty.</summary>
        public static OperationResult Require(params (string Name, object Value)[] values)
        {
            // A value counts as missing when it is null or its text is "" or "0", so an integer 0
            // fails too. For example, Require(("Location", "")) gives the message "Location is
            // required" and sets Result to false.
            var result = new OperationResult();
            foreach ((string Name, object Value) v in values)
            {
                if (v.Value == null || v.Value.ToString() == "" || v.Value.ToString() == "0")
                {
                    result.Messages.Add(v.Name + " is required");
                }
            }
            result.Result = result.Messages.Count == 0;
            return result;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class OperationResult<T> : OperationResult
    {
        public T Data { get; set; }
    }
}

namespace Entities.Common
{
    public enum ErrorId
    {
        Unexpected = 1
    }

    public class ErrorCode
    {
        public ErrorId Id { get; set; }
        public string Message { get; set; }
    }

    public static class HelpersTools
    {
        /// <summary>
        /// Each message becomes its own code with the same ID; no messages give an empty list.
        /// </summary>
        public static List<ErrorCode> GetErrorCode(ErrorId id, IEnumerable<string> messages)
        {
            var codes = new List<ErrorCode>();
            foreach (string m in messages)
            {
                codes.Add(new ErrorCode { Id = id, Message = m });
            }
            return codes;
        }

        public static List<ErrorCode> GetErrorCode(ErrorId id, string message)
        {
            return GetErrorCode(id, new[] { message });
        }
    }
}

namespace Entities.Request
{
    /// <summary>The records of a project at a location (its name in the location choice table).</summary>
    public class FindIdRequest
    {
        public string UserName { get; set; }
        public string ProjectName { get; set; }
        public string Location { get; set; }

        public OperationResult Validate()
        {
            // Checks the three values in this order, so the messages come out as UserName,
            // ProjectName, Location.
            return OperationResult.Require(("UserName", UserName), ("ProjectName", ProjectName), ("Location", Location));
        }
    }
}

namespace Entities.Response
{
    public class FindIdResponse
    {
        public List<object> IdCollection { get; set; } = new List<object>();
    }
}
