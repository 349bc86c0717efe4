/*
 * Supplies shared plumbing for REST calls against a configured XML web service. Static strings
 * compose the service root, and each service instance copies it into an HttpClient base address
 * when it is constructed; derived services keep the Principal given to their constructor.
 * Responses pass through ValidateResponseAsync, and XML payloads are read through GetElementValue
 * and GetAttributeValue, which the quick-action parser and the report parser in this namespace
 * also call. QuickScanItemRepository fetches a quick-scan list with its own client, using a GET
 * whose body wraps a second XML document.
 */
namespace Obbevan.eApp.Services.Rest
{
    using Obbevan.eApp.Entities;
    using Obbevan.eApp.Extensions;
    using Obbevan.eApp.Security;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    public abstract class BaseService
    {
        #region Static Fields

        public static string DIR = "/apir2_9_14/mawsa.svc/";

        public static string BASE = "my.service.example";

        public static string CORE = "api.service.example";

        public static string HEAD = "https://";

        public static string HEAD2 = "https://";

        /// <summary>
        /// Static initializers run in textual order, so HOST is built from the scheme, host and
        /// path assigned above; assigning HEAD, BASE or DIR later does not change HOST.
        /// </summary>
        public static string HOST = BaseService.HEAD + BaseService.BASE + BaseService.DIR;

        /// <summary>
        /// Scheme and host of the media upload and of the content URLs it returns.
        /// </summary>
        public static string MEDIA = "https://files.example";

        #endregion

        #region Fields

        /// <summary>
        /// Each instance reads HOST when it is constructed. Because DIR ends in a slash, relative
        /// request URIs resolve under the service path instead of replacing its last segment.
        /// </summary>
        protected readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(BaseService.HOST) };

        // basic rest client
        protected readonly HttpClient clientCore = new HttpClient { BaseAddress = new Uri(BaseService.HEAD2 + BaseService.CORE) };

        protected readonly Principal Principal;

        private const string GenericErrorMessage = "Unknown server error.";

        #endregion

        #region Constructors and Destructors

        protected BaseService(Principal principal)
        {
            this.Principal = principal;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Throws RestServiceException instead of returning null when the attribute is absent, so
        /// callers can use the result directly.
        /// </summary>
        internal static string GetAttributeValue(XElement root, string attributeName)
        {
            XAttribute prop = root.Attribute(attributeName);

            if (prop == null)
            {
                throw new RestServiceException("Attribute '" + attributeName + "' is missing.");
            }

            return prop.Value;
        }

        /// <summary>
        /// An empty name with throwIfNotFound false short-circuits to an empty string. Otherwise a
        /// present element yields its Value, which concatenates all descendant text. A missing
        /// element throws RestServiceException when throwIfNotFound is true and returns null when
        /// it is false; for example, the report parser's optional DataType lookup gets null and
        /// falls through to the String type.
        /// </summary>
        internal static string GetElementValue(XContainer root, string elementName, bool throwIfNotFound = true)
        {
            if (elementName == "" && !throwIfNotFound)
            {
                return "";
            }
            else
            {
                XElement prop = root.Element(elementName);

                if (prop != null)
                {
                    return prop.Value;
                }
                else if (throwIfNotFound)
                {
                    throw new RestServiceException("Element '" + elementName + "' is missing.");
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// EnsureSuccessStatusCode throws HttpRequestException on any non-2xx status before the
        /// body is read. The body must parse as XML, and its whole text content is the result
        /// unless it equals fail in any letter case.
        /// </summary>
        protected virtual async Task<string> ValidateResponseAsync(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();

            var xml = XElement.Parse(await response.Content.ReadAsStringAsync());

            if (xml.Value.ToLower() != "fail")
            {
                return xml.Value;
            }

            // A fail reply to a POST throws RestServiceException carrying the request URI and the
            // posted body; for any other method it is reported as an empty string instead of an
            // exception.
            if (response.RequestMessage.Method == HttpMethod.Post)
            {
                var requestUri = response.RequestMessage.RequestUri.OriginalString;
                var message = await response.RequestMessage.Content.ReadAsStringAsync();

                throw new RestServiceException(BaseService.GenericErrorMessage, requestUri, message);
            }
            else
            {
                return "";
            }
        }

        #endregion
    }

    internal static class QuickActionHelper
    {

        /// <summary>
        /// Builds a QuickAction from one quick-action element and keeps its markup in XML. QR,
        /// Records, Reports and each scan's DetailLayout/Fields are required: a missing container
        /// makes Element return null, so the chained call throws NullReferenceException. A missing
        /// leaf throws RestServiceException, and a non-numeric id throws FormatException.
        /// ChildIdentifierFields becomes a map from appid to fieldid, so a repeated appid throws
        /// ArgumentException.
        /// </summary>
        internal static QuickAction ParseQuickAction(XContainer s)
        {
            return new QuickAction
            {
                ID = int.Parse(BaseService.GetElementValue(s, "ID", true)),
                XML = s.ToString(),
                QaScanCodes = s.Element("QR").Elements("QRscan").Select(nrd => new QuickAction.QAScanQRCode
                {
                    NAME = BaseService.GetElementValue(nrd, "Title", true),
                    PMODNAME = BaseService.GetElementValue(nrd, "PrimaryModuleName", true),
                    PRIMARYMODULE = int.Parse(BaseService.GetElementValue(nrd, "PrimaryModule", true)),
                    SKIN = int.Parse(BaseService.GetElementValue(nrd, "Skin", true)),
                    QRFIELD = BaseService.GetElementValue(nrd, "QRCodeField", true),
                    IDENTIFIERFIELD = BaseService.GetElementValue(nrd, "IdentifierField", true),
                    IDENTIFIERFIELD_LABEL = BaseService.GetElementValue(nrd, "IdentifierFieldLabel", true),
                    CHILDIDENTIFIERFIELD = nrd.Element("ChildIdentifierFields").Elements("child").ToDictionary(x => int.Parse(BaseService.GetElementValue(x, "appid", true)), x => BaseService.GetElementValue(x, "fieldid", true)),
                    PICTUREFIELD = BaseService.GetElementValue(nrd, "PictureField", true),
                    DETAILLAYOUT = nrd.Element("DetailLayout").Element("Fields").Elements("Field").Select(detlay => new QuickAction.LayoutDetail
                    {
                        LABEL = BaseService.GetElementValue(detlay, "Label", true),
                        FIELDID = BaseService.GetElementValue(detlay, "FieldId", true),
                        FIELDTYPE = BaseService.GetElementValue(detlay, "FieldType", true),
                    }).ToList(),
                    QABUTTONS = ParseQAButton(nrd),
                    QaReports = ParseQAReport(nrd)
                }).ToList(),

                NEWRECORDDEFINITIONS = s.Element("Records").Elements("NewRecDef").Select(nrd => new QuickAction.NewRecordDefinition
                {
                    SKINID = int.Parse(BaseService.GetElementValue(nrd, "SKINID", true)),
                    APPID = int.Parse(BaseService.GetElementValue(nrd, "APPID", true))
                }).ToList(),

                NEWREPORTDEFINITIONS = s.Element("Reports").Elements("NewRepDef").Select(nrd => new QuickAction.NewReportDefinition
                {
                    REPORTNAME = BaseService.GetElementValue(nrd, "REPORTNAME", true),
                    REPORTID = int.Parse(BaseService.GetElementValue(nrd, "REPORTID", true)),
                    APPID = int.Parse(BaseService.GetElementValue(nrd, "APPID", true))
                }).ToList()
            };
        }

        /// <summary>
        /// Each Buttons child of the scan node is one button. Any exception, such as a missing
        /// Label or a non-numeric Skin, is swallowed and the pre-built empty list is returned. One
        /// bad button therefore drops all buttons of that scan, but not the whole quick action.
        /// </summary>
        private static System.Collections.Generic.List<QuickAction.QAButton> ParseQAButton(XElement nrd)
        {
            System.Collections.Generic.List<QuickAction.QAButton> QAButtons = new System.Collections.Generic.List<QuickAction.QAButton>();
            try
            {
                QAButtons = nrd.Elements("Buttons").Select(qab => new QuickAction.QAButton
                {
                    LABEL = BaseService.GetElementValue(qab, "Label", true),
                    SKINID = int.Parse(BaseService.GetElementValue(qab, "Skin", true)),
                    APPID = int.Parse(BaseService.GetElementValue(qab, "AppId", true))
                }).ToList();
            }
            catch { }
            return QAButtons;
        }
        /// <summary>
        /// Follows the ParseQAButton pattern for Reports children, reading ReportName into LABEL;
        /// any failure yields an empty list.
        /// </summary>
        private static System.Collections.Generic.List<QuickAction.QAReport> ParseQAReport(XElement nrd)
        {
            System.Collections.Generic.List<QuickAction.QAReport> QAReports = new System.Collections.Generic.List<QuickAction.QAReport>();
            try
            {
                QAReports = nrd.Elements("Reports").Select(qar => new QuickAction.QAReport
                {
                    LABEL = BaseService.GetElementValue(qar, "ReportName", true),
                    REPORTID = int.Parse(BaseService.GetElementValue(qar, "ReportID", true)),
                    SKINID = int.Parse(BaseService.GetElementValue(qar, "Skin", true)),
                    APPID = int.Parse(BaseService.GetElementValue(qar, "AppId", true))
                }).ToList();
            }
            catch { }
            return QAReports;
        }
    }

    /// <summary>
    /// Unlike BaseService, this class owns a single HttpClient with no base address and builds
    /// absolute URIs itself. After Dispose releases that client, requests fail with
    /// ObjectDisposedException.
    /// </summary>
    public class QuickScanItemRepository
    {
        HttpClient _client;
        public string QuickScanRoute { get { return "GetQuickScanIds"; } }

        public QuickScanItemRepository()
        {
            _client = new HttpClient();
        }



        private string _basePath = BaseService.HOST;
        /// <summary>
        /// Builds HOST + GetQuickScanIds/accountId/moduleId; for example, account 7 and module 3
        /// give a path ending GetQuickScanIds/7/3. It blocks the caller on Result until the fetch
        /// finishes.
        /// </summary>
        public IEnumerable<QuickScanItem> GetAllFromModule(string accountId, string moduleId)
        {
            return Task.Run(async () =>
            {
                var uri = new Uri(_basePath + QuickScanRoute + "/" + accountId + "/" + moduleId);
                uri.LogEndPoint();

                var xml = await GetXmlAsync(uri);
                var type = typeof(QuickScanItem).Name;

                // The document must have a QuickScanItems root of QuickScanItem children, with
                // both names taken from the type name. Select is not materialized, so
                // QuickScanItem.From runs each time the result is enumerated.
                return xml.Element(type + "s").Elements(type).Select(e => QuickScanItem.From(e));
            }).Result;
        }


        /// <summary>
        /// The reply is XML whose root text is itself an XML document. The outer parse unescapes it
        /// through Root.Value and the second parse reads it; for example,
        /// &lt;r&gt;&amp;lt;a/&amp;gt;&lt;/r&gt; yields the document &lt;a/&gt;.
        /// </summary>
        public async Task<XDocument> GetXmlAsync(Uri uri)
        {
            var xmlString = await _client.GetStringAsync(uri);
            var xml = XDocument.Parse(xmlString);

            xmlString = xml.Root.Value;
            return XDocument.Parse(xmlString);
        }



        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
