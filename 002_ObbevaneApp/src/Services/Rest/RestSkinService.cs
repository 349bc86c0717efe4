/*
 * Reads skin-related data from a REST back end and uploads media files for it. Each read builds a
 * relative path from the principal's account and user ids and the call's arguments, logs it, sends
 * it through Client.ControlledGetAsync, passes the reply through ValidateResponseAsync and parses
 * the returned XML into entity objects. GetSkinForCachingAsync fetches one XML document and hands
 * it to the public GetSkinForCaching, which can also parse XML supplied directly. SaveMediaAsync
 * posts a multipart form to the media host and accepts the reply only if its first line looks like
 * a stored file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Extensions;
using Obbevan.eApp.Security;

namespace Obbevan.eApp.Services.Rest
{
	public class RestSkinService : BaseService, ISkinService
	{
		#region Constants
		protected const char Delimiter = '·';
		/// <summary>
		/// Accepts a GUID-shaped name of 32 hex digits (8-4-4-4-12), with optional hyphens,
		/// optional braces or parentheses and an optional extension. For example,
		/// "3F2504E0-4F89-11D3-9A0C-0305E82C3301.jpg" matches, but "Unknown error" does not.
		/// </summary>
		private static readonly Regex MediaNameRegex = new Regex(@"^[{|\(]?[0-9A-F]{8}[-]?([0-9A-F]{4}[-]?){3}[0-9A-F]{12}[}|\)]?(\.\w+)?$", RegexOptions.IgnoreCase);
		private static readonly byte[] GifMagic = { 0x47, 0x49, 0x46 };// "GIF"
		private static readonly byte[] JpegMagic = { 0xFF, 0xD8, 0xFF };// ..ÿ
		private static readonly byte[] PngMagic = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };// .PNG\r\n\x1A\n
		#endregion
		#region Constructors
		public RestSkinService(Principal principal)
			: base(principal)
		{
		}
		#endregion
		#region Methods - Public
		public async Task<IList<OwnerItem>> GetOwnerItemsAsync(int skinId, CancellationToken cancellationToken)
		{
			var uri = "GetOwnerItems/" + Principal.Identity.AccountId + "/" + skinId + "/" + Principal.Identity.UserId;
			uri.LogEndPoint();
			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return XElement.Parse(await ValidateResponseAsync(response)).Elements("string").Select(item => OwnerItem.Parse(item.Value)).ToList();
		}
		public async Task<IList<ReferenceItem>> GetReferenceItemsAsync(int skinId, string fieldId, CancellationToken cancellationToken)
		{
			var uri = "GetReferenceItems/" + Principal.Identity.AccountId + "/" + skinId + "/" + Principal.Identity.UserId + "/" + fieldId;
			uri.LogEndPoint();
			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return XElement.Parse(await ValidateResponseAsync(response)).Elements("string").Select(item => ReferenceItem.Parse(item.Value)).ToList();
		}
		public async Task<RelationshipItem> GetRelationshipItemAsync(int id, string fieldId, int skinId, CancellationToken cancellationToken)
		{
			// The path segments run account, skin, field, id, which is not the order of the
			// method's parameters.
			var uri = string.Format("GetRelationshipItem/{0}/{1}/{2}/{3}", Principal.Identity.AccountId, skinId, fieldId, id);
			uri.LogEndPoint();

			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return RelationshipItem.Parse(XElement.Parse(await ValidateResponseAsync(response)).Value, false);
		}
		public async Task<IList<RelationshipItemField>> GetRelationshipItemDetailsAsync(int skinId, string fieldId, int recordId, CancellationToken cancellationToken)
		{
			var uri = string.Format("GetRelationshipDetailData/{0}/{1}/{2}/{3}", Principal.Identity.AccountId, skinId, fieldId, recordId);
			uri.LogEndPoint();

			using(var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return XElement.Parse(await ValidateResponseAsync(response))
					.Elements("Field")
					.Select(item => new RelationshipItemField
					{
						Title = GetElementValue(item, "Label"),
						Value = GetElementValue(item, "Value")
					})
					.ToList();
		}
		public async Task<Tuple<IList<RelationshipItem>, int>> GetRelationshipItemsAsync(int skinId, string fieldId, string query, int startIndex, CancellationToken cancellationToken)
		{
			var uri = string.Format("GetRelationshipItemsWithUser/{0}/{1}/{2}/{3}/{4}/{5}", Principal.Identity.AccountId, skinId, fieldId, Principal.Identity.UserId,
				string.IsNullOrWhiteSpace(query) ? "%20" : query, startIndex);
			uri.LogEndPoint();

			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
			{
				var xml = XElement.Parse(await ValidateResponseAsync(response));

				//See if this relationship list item is supposed to seed criteria for its depending field searches - aka IsDependerField
				var isDependerField = Boolean.Parse(GetElementValue(xml, "IsDependerField"));

				// The tuple pairs this page of items with the server's total row count, so callers
				// can page by advancing startIndex.
				return new Tuple<IList<RelationshipItem>, int>(xml.Elements("string").
					Select(item => RelationshipItem.Parse(item.Value, isDependerField)).ToList(), int.Parse(GetElementValue(xml, "TotalRows")));
			}
		}

		public async Task<SkinTuple> GetSkinForCachingAsync(int skinId, CancellationToken cancellationToken)
		{
			var uri = string.Format("GetAppCachedII/{0}/{1}", Principal.Identity.UserId, skinId);
			uri.LogEndPoint();

			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return GetSkinForCaching(await ValidateResponseAsync(response));
		}
		public SkinTuple GetSkinForCaching(string xml)
		{
			var root = XElement.Parse(xml);
			// A missing RelationshipLists element gives empty lists. A repeated FieldId within one
			// Type makes ToDictionary throw.
			var dataCache = root.Element("RelationshipLists")?.Elements("DataCache").ToList() ?? new List<XElement>();

			return new SkinTuple
			{
				Skin = SkinHelper.ParseSkin(root),
				OwnerItems = dataCache.Where(dc => GetElementValue(dc, "Type") == "Owner").ToDictionary(
					rc => GetElementValue(rc, "FieldId"),
					rc => (IList<OwnerItem>)rc.Element("Items")?.Elements("string").Select(item => OwnerItem.Parse(item.Value)).ToList()),
				ReferenceItems = dataCache.Where(dc => GetElementValue(dc, "Type") == "Reference").ToDictionary(
					rc => GetElementValue(rc, "FieldId"),
					rc => (IList<ReferenceItem>)rc.Element("Items")?.Elements("string").Select(item => ReferenceItem.Parse(item.Value)).ToList()),
				RelationshipItems = dataCache.Where(dc => GetElementValue(dc, "Type") == "Relationship").ToDictionary(
					rc => GetElementValue(rc, "FieldId"),
					rc => (IList<RelationshipItem>)rc.Element("Items")?.Elements("string").Select(item => RelationshipItem.Parse(item.Value, true)).ToList())
			};
		}
		public async Task<string> SaveMediaAsync(int queueId, int questionId, int index, string fieldName, string mediaName, string logSids, byte[] mediaData, CancellationToken cancellationToken)
		{
			using (var content = new MultipartFormDataContent())
			{
				var dataContent = new ByteArrayContent(mediaData);
				// Sniffed from the leading bytes. It is null when no known signature matches, and
				// the file part then gets no explicit content type.
				var mediaType = GetMediaType(mediaData);

				content.Add(new StringContent(Principal.Identity.UserId.ToString()), "\"userid\"");
				content.Add(new StringContent(Principal.Identity.AccountId.ToString()), "\"aid\"");
				content.Add(new StringContent(queueId.ToString()), "\"estrecid\"");
				content.Add(new StringContent(questionId.ToString()), "\"pliid\"");
				content.Add(new StringContent(index.ToString()), "\"siidx\"");
				content.Add(new StringContent(fieldName), "\"fieldname\"");
				// logSids is read as "corp,ind". For example, "12,34" gives corpid 12 and indid
				// 34. "12" gives 12 and 0, because index 1 throws and is caught. A null value, or
				// text that is not a number, leaves 0.
				var corpId = 0;
				try
				{
					int.TryParse(logSids.Split(',')[0], out corpId);
				}
				catch
				{
				}
				content.Add(new StringContent(corpId.ToString()), "\"corpid\"");
				var indId = 0;
				try
				{
					int.TryParse(logSids.Split(',')[1], out indId);
				}
				catch
				{
				}
				content.Add(new StringContent(indId.ToString()), "\"indid\"");
				content.Add(new StringContent("YOUR_PID_HERE"), "\"pid\"");
				// The file name is wrapped in quotes by hand, as the form field names above are.
				content.Add(dataContent, "\"file\"", "\"" + mediaName + "\"");

				if (!string.IsNullOrWhiteSpace(mediaType))
					dataContent.Headers.ContentType = new MediaTypeHeaderValue(mediaType);

				using (var response = await Client.PostAsync(BaseService.MEDIA + "/FCPO/filecatcherii.aspx", content, cancellationToken))
				{
					response.EnsureSuccessStatusCode();

					var raw = await response.Content.ReadAsStringAsync();
					// Only the first line of the reply is the stored name. A reply with no CR or
					// LF at all becomes "Unknown error", fails the name check and so throws.
					var lineEnd = raw.IndexOfAny(new[] {'\r', '\n'});
					var storedName = lineEnd == -1 ? "Unknown error" : raw.Substring(0, lineEnd).Trim();

					if (MediaNameRegex.IsMatch(storedName))
						return BaseService.MEDIA + "/docshare/content/" + storedName;

					// The server's text goes into the inner exception, so callers can see why the
					// upload was rejected.
					throw new RestServiceException(
						$"Failed to complete uploading of the resource at the field '{fieldName}'. Queue: {queueId}",
						response.RequestMessage.RequestUri.OriginalString, new Exception(storedName));
				}
			}
		}
		protected async Task<String> ProcessSurveyAsync(int queueId, CancellationToken cancellationToken)
		{
			var commandString = String.Format("ProcessSurvey3/{0}", queueId);
			commandString.LogEndPoint();

			using (var response = await Client.ControlledGetAsync(commandString, cancellationToken))
			{
				var values = (await ValidateResponseAsync(response)).Split('·');
				// The reply is split on '·'. The second part is returned only when the first part
				// is "success", compared case-insensitively. Any other reply, including "fail" or a
				// lone "success", becomes "" and so reads as no stored record.
				return values.Length > 1 && values[0].ToLower() == "success" ? values[1] : "";
			}
		}
		private static string GetMediaType(byte[] data)
		{
			// JpegMagic is checked first, then PngMagic, then GifMagic. Take returns fewer bytes
			// when data is shorter than the signature, so SequenceEqual fails for short data
			// instead of throwing.
			if (Enumerable.SequenceEqual(JpegMagic, data.Take(JpegMagic.Length)))
				return "image/jpeg";

			if (Enumerable.SequenceEqual(PngMagic, data.Take(PngMagic.Length)))
				return "image/png";

			if (Enumerable.SequenceEqual(GifMagic, data.Take(GifMagic.Length)))
				return "image/gif";

			return null;
		}
		#endregion
	}
}
