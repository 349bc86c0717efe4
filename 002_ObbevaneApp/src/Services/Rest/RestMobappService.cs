/*
 * Fetches mobile-app records as XML from GET endpoints built from the principal's account and user
 * ids, and saves one record through a queue. Each read logs its endpoint, issues a controlled GET,
 * validates the response into XML text and maps each Record element to a MobappRecord through
 * ParseRecord. Saving first posts a MobileDataLogger whose XData holds the record as RecordData
 * XML. It then passes the queue id from the reply to ProcessSurveyAsync and parses that call's
 * text into the returned ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Extensions;
using Obbevan.eApp.Models;
using Obbevan.eApp.Security;

namespace Obbevan.eApp.Services.Rest
{
	/// <summary>
	/// Reads and saves mobile-app records. A record arrives as
	/// &lt;Record&gt;&lt;systemid/&gt;&lt;eguid/&gt;&lt;Values&gt;&lt;{fieldId}&gt;value&lt;/…&gt;*&lt;/Values&gt;&lt;/Record&gt;.
	/// </summary>
	public class RestMobappService : RestSkinService, IMobappService
	{
		#region Constructors
		public RestMobappService(Principal principal)
			: base(principal)
		{
		}
		#endregion
		#region Methods - Public
		public async Task<MobappRecord> GetMobappRecordAsync(int skinId, int recordId, CancellationToken cancellationToken)
		{
			// The path segments are account, skin, record, then user; the reply must have a single
			// Record root, as GetRecordAsync parses it.
			return await GetRecordAsync(string.Format("GetMobileAppRecord/{0}/{1}/{2}/{3}", Principal.Identity.AccountId, skinId, recordId, Principal.Identity.UserId), cancellationToken);
		}
		public Task<MobappRecord> GetMobappRecordOnlyAsync(int skinId, int recordId)
		{
			return GetMobappRecordAsync(skinId, recordId, CancellationToken.None);
		}
		public async Task<MobappRecord> GetSingleMobappRecordAsync(int modId, int recordId, CancellationToken cancellationToken)
		{
			return await GetRecordAsync(string.Format("GetModuleRecord/{0}/{1}/{2}/{3}", Principal.Identity.AccountId, modId, recordId, Principal.Identity.UserId), cancellationToken);
		}
		/// <summary>
		/// A value no record holds gives a record with Id 0 and no values.
		/// </summary>
		public async Task<MobappRecord> GetMobappByFieldValue(int modId, string fieldId, string value, CancellationToken cancellationToken)
		{
			// Only value is escaped, so for example "a&b" is sent as "a%26b" and cannot start a
			// second query parameter.
			return await GetRecordAsync(string.Format("GetRecordByFieldValue/{0}/{1}/{2}/{3}?value={4}", Principal.Identity.AccountId, modId, fieldId, Principal.Identity.UserId, Uri.EscapeDataString(value)), cancellationToken);
		}
		public async Task<IList<MobappRecord>> GetReportMobappRecordAsync(int skinId, int reportId, CancellationToken cancellationToken)
		{
			var uri = string.Format("GetReportMobileAppData/{0}/{1}/{2}/{3}", Principal.Identity.AccountId, skinId, reportId, Principal.Identity.UserId);
			uri.LogEndPoint();

			// The response is disposed only after its body has been validated and every Record
			// parsed.
			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return GetReportMobappRecord(await ValidateResponseAsync(response));
		}
		public List<MobappRecord> GetReportMobappRecord(string xml)
		{
			// Only direct Record children of the root are read; a root with none gives an empty
			// list.
			return XElement.Parse(xml).Elements("Record").Select(ParseRecord).ToList();
		}
		/// <summary>
		/// Queues the record through api/data, then has ProcessSurvey3 store it. Returns (queue id,
		/// server record id, log sids "corpId,indId"); a record the server did not store gives queue
		/// id -1, so no media is sent for the record.
		/// </summary>
		public async Task<Tuple<int, int, string>> SaveMobappRecordAsync(MobappRecord record, Skin mobapp, string logInfo, CancellationToken cancellationToken)
		{
			// A key in record.Values becomes an element name, so each key must be a valid XML
			// name, or XElement throws before anything is sent. logInfo must be well-formed XML
			// for the same reason. IsExisting is 0 only for a record with Id 0.
			var queueXml = new XElement("RecordData",
							new XElement("UserID", Principal.Identity.UserId),
							new XElement("AccountID", Principal.Identity.AccountId),
							new XElement("TabRecID", DateTime.Now.ToDcGuid()),
							new XElement("SkinType", "MobileApp"),
							new XElement("SurveyID", mobapp.Id),
							new XElement("SurveyModID", mobapp.ModuleId),
							new XElement("ModKV", record.Id),
							new XElement("eguid", record.eguid),
							new XElement("IsExisting", record.Id == 0 ? 0 : 1),
							new XElement("_logInfo", XElement.Parse(logInfo)),
							new XElement("ModuleFieldValues", record.Values.Select(kv => new XElement(kv.Key, kv.Value))));

			// SystemId goes out as 0; the server's reply carries the queue id in the same field.
			// "1/1/1900" parses to 1 January under both month-first and day-first cultures.
			var logger = new MobileDataLogger
			{
				SystemId = 0,
				Account = Principal.Identity.AccountId,
				PortalUserId = 0,
				UserId = Principal.Identity.UserId,
				RecId = DateTime.Now.ToDcGuid(),
				XData = queueXml.ToString(SaveOptions.DisableFormatting),
				AddedDate = DateTime.Now,
				DateComplete = DateTime.Parse("1/1/1900"),
				ModuleId = mobapp.ModuleId,
				FinalRecId = 0
			};

			using (var response = await clientCore.PostAsJsonAsync("api/data", logger, cancellationToken))
			{
				// A failed post throws here, so ProcessSurveyAsync is never called for it.
				response.EnsureSuccessStatusCode();
				var queueId = (await response.Content.ReadAsAsync<MobileDataLogger>(cancellationToken)).SystemId;
				// A stored record gives "recordId|corpId,indId:answerIds", as for surveys.
				var stored = await ProcessSurveyAsync(queueId, cancellationToken);
				// For the reply "512|34,56:7,8", the text before the first '|' gives record id
				// 512. The text before ':' is "512|34,56", and its second '|' part gives "34,56".
				// An empty reply keeps the caller's record.Id.
				return stored != ""
					? new Tuple<int, int, string>(queueId, int.Parse(stored.Split('|')[0]), stored.Split(':')[0].Split('|')[1])
					: new Tuple<int, int, string>(-1, record.Id, "0,0");
			}
		}
		#endregion
		#region Methods - Private
		/// <summary>
		/// Shared by the three single-record getters, which differ only in the endpoint they build.
		/// </summary>
		private async Task<MobappRecord> GetRecordAsync(string uri, CancellationToken cancellationToken)
		{
			uri.LogEndPoint();

			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return ParseRecord(XElement.Parse(await ValidateResponseAsync(response)));
		}
		private static MobappRecord ParseRecord(XElement record)
		{
			// Fields are keyed by local name, so any XML namespace is dropped. Two fields with the
			// same name make ToDictionary throw. systemid must parse as an int.
			return new MobappRecord
			{
				Id = int.Parse(GetElementValue(record, "systemid")),
				eguid = GetElementValue(record, "eguid"),
				Values = record.Element("Values").Elements().ToDictionary(field => field.Name.LocalName, field => field.Value)
			};
		}
		#endregion
	}
}
