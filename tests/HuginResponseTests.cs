/*
 * Unit tests for the properties HuginResponse derives from its fields, and for
 * DeviceInfo.FromSettings parsing a settings object. The responses are built directly and no
 * network is used. The tests cover the success and partial flags, the order of fallbacks that
 * ErrorMessage uses, finding an active document, and how error codes sort into user cancel,
 * conflict and data error. They also check which departments from the settings are kept.
 */
using Newtonsoft.Json.Linq;
using TorraLia.HuginS1.Hugin;
using Xunit;

namespace TorraLia.HuginS1.Tests
{
    public class HuginResponseTests
    {
        /// <summary>
        /// Of builds a response from its status, error fields and body status alone, with no Data.
        /// </summary>
        private static HuginResponse Of(int status, string code = null, string title = null, string description = null, string bodyStatus = null) =>
            new HuginResponse { HttpStatus = status, ErrorCode = code, ErrorTitle = title, ErrorDescription = description, Status = bodyStatus };

        [Fact]
        public void IsSuccess_Excludes206AndErrorStatus()
        {
            // Success needs a 200 together with a body status of SUCCESS. A 200 whose body status
            // is "error" fails.
            Assert.True(Of(200, bodyStatus: "SUCCESS").IsSuccess);
            // 206 is never counted as success, only as partial.
            Assert.False(Of(206).IsSuccess);
            Assert.True(Of(206).IsPartial);
            Assert.False(Of(200, bodyStatus: "error").IsSuccess);
            Assert.False(Of(500).IsSuccess);
        }

        [Fact]
        public void ErrorMessage_TakesTitleDescriptionCodeThenStatus()
        {
            // With status 200 and no error fields there is no message at all.
            Assert.Null(Of(200).ErrorMessage);
            // Title and description take priority, and the code is not shown when either one
            // exists.
            Assert.Equal("T - D", Of(400, "C", "T", "D").ErrorMessage);
            Assert.Equal("T", Of(400, "C", "T").ErrorMessage);
            Assert.Equal("D", Of(400, "C", description: "D").ErrorMessage);
            // DEVICE_OFFLINE has a fixed message of its own instead of the generic code text.
            Assert.StartsWith("Cihaz TSM Gateway'e bağlı değil", Of(503, "DEVICE_OFFLINE").ErrorMessage);
            // Any other code on its own becomes "code (HTTP status text)". With no fields, as for
            // 404, only "HTTP status text" is left.
            Assert.Equal("ERR_X (HTTP 503 Cihaz meşgul veya kullanılamıyor)", Of(503, "ERR_X").ErrorMessage);
            Assert.Equal("HTTP 404 Kaynak bulunamadı", Of(404).ErrorMessage);
            // Status 0, meaning no answer came back, has its own fixed message.
            Assert.Equal("Cihaza ulaşılamadı", Of(0).ErrorMessage);
        }

        [Fact]
        public void ActiveDocument_FromDataOrState()
        {
            // The ID is read from data.activeDocument.documentId.
            var open = new HuginResponse { HttpStatus = 200, Data = JObject.Parse("{\"state\":\"DOC\",\"activeDocument\":{\"documentId\":\"D7\"}}") };
            Assert.Equal("D7", open.ActiveDocumentId);
            Assert.True(open.HasActiveDocument);
            // A blank document ID gives a null ActiveDocumentId, but state DOC still counts as an
            // open document.
            var stateOnly = new HuginResponse { Data = JObject.Parse("{\"state\":\"DOC\",\"activeDocument\":{\"documentId\":\" \"}}") };
            Assert.Null(stateOnly.ActiveDocumentId);
            Assert.True(stateOnly.HasActiveDocument);
            Assert.False(new HuginResponse { Data = JObject.Parse("{\"state\":\"IDLE\"}") }.HasActiveDocument);
        }

        [Fact]
        public void Classifies_UserCancelConflictAndDataErrors()
        {
            // At 417, code "80" or a title like the one used here counts as a user cancel. The
            // same code at 200 does not.
            Assert.True(Of(417, "80").IsUserCancelled);
            Assert.True(Of(417, "E", "Kullanıcı VAZGEÇTİ").IsUserCancelled);
            Assert.False(Of(200, "80").IsUserCancelled);

            // Any 409 is a conflict. At other statuses only ERR_INVALID_STATE is.
            Assert.True(Of(409).IsConflict);
            Assert.True(Of(500, "ERR_INVALID_STATE").IsConflict);
            Assert.False(Of(500, "ERR_X").IsConflict);

            // Any 400 is a data error, and 417 is one for the listed codes. At 206 the same kind
            // of code is not, and neither is any 500 case.
            Assert.True(Of(400).IsDataError);
            Assert.True(Of(417, "ERR_TOTAL_MISMATCH").IsDataError);
            Assert.True(Of(417, "ERR_INVALID_VATRATE").IsDataError);
            Assert.False(Of(206, "ERR_INVALID_AMOUNT").IsDataError);
            Assert.False(Of(500, "ERR_INTERNAL").IsDataError);
            Assert.False(Of(500).IsDataError);
        }

        [Fact]
        public void DeviceInfo_FromSettings_ReadsMerchantLicenceAndDepartments()
        {
            // The middle department has no id, so only two of the three are kept. A missing
            // vatRate reads as 0.
            var info = DeviceInfo.FromSettings(JObject.Parse(@"{
                ""serialNo"": ""HG1"", ""licenceExpirationDate"": ""2027-12-31"",
                ""merchant"": { ""taxId"": ""123"", ""header"": [ "" ORNEK LOKANTA "", """", ""ADRES"" ] },
                ""departments"": [ { ""id"": 1, ""name"": ""YIYECEK"", ""vatRate"": 10 }, { ""name"": ""KIMLIKSIZ"" }, { ""id"": 2, ""name"": ""ICECEK"" } ] }"));
            Assert.Equal("HG1", info.SerialNo);
            Assert.Equal("2027-12-31", info.LicenceExpirationDate);
            Assert.Equal("123", info.MerchantTaxId);
            // The merchant name is the first header line, trimmed.
            Assert.Equal("ORNEK LOKANTA", info.MerchantName);
            Assert.Equal(2, info.Departments.Count);
            Assert.Equal(10, info.Departments[0].VatRate);
            Assert.Equal("ICECEK", info.Departments[1].Name);
            Assert.Equal(0, info.Departments[1].VatRate);
        }
    }
}
