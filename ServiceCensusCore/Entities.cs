/*
 * Request and response shapes for the web app's controllers, made of plain properties that are
 * filled from a call or written back to it. Two of the types add behaviour: a check of a record
 * request's required values, and a ToString that gives either a query string or JSON.
 */
using System.Collections.Generic;
using Entities;

namespace ServiceCensusCore.RequestEntities
{
    /// <summary>Field values (by field ID) of a record of a project.</summary>
    public class RecordFieldsRequest
    {
        public string UserName { get; set; }
        public string ProjectName { get; set; }
        public int RecordId { get; set; }
        public Dictionary<string, string> fieldValues { get; set; }

        public OperationResult Validate()
        {
            // Each value goes in as a pair with its property name, in the order UserName,
            // ProjectName, RecordId.
            return OperationResult.Require(("UserName", UserName), ("ProjectName", ProjectName), ("RecordId", RecordId));
        }
    }

    public class DtsRecordBatchRequest
    {
        public string Project { get; set; }
        public int UserID { get; set; }
        public int[] RecordIDs { get; set; }
    }

    public class GetListRequest
    {
        public int QueryID { get; set; }
        public int LayoutID { get; set; }
        public int FieldTemplate { get; set; }

        public override string ToString()
        {
            // All three values are ints, so nothing needs escaping; for example, 5, 2 and 0 give
            // QueryID=5&LayoutID=2&FieldTemplate=0.
            return $"QueryID={QueryID}&LayoutID={LayoutID}&FieldTemplate={FieldTemplate}";
        }
    }

    public class FindDtsRecordRequest
    {
        public string MatchKey { get; set; }
    }
}

namespace ServiceCensusCore.ResponseEntities
{
    public class LogonPageResponse
    {
        public string GoogleClientID { get; set; }
        public string MSAzureAuthEnabled { get; set; }
    }
}

namespace ServiceCensusCore.RequestResponseEntities
{
    /// <summary>The outcome of a call from the UI, and where to send the browser; MVC writes it with ToString(), as JSON.</summary>
    public class StandardResponse
    {
        public bool Result { get; set; }
        public string Redirect { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            // Json.NET writes every public property, and by default keeps nulls, so a new instance
            // gives {"Result":false,"Redirect":null,"Message":null}.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }
}
