/*
 * Sends the signed-in principal's requests to the server and turns the replies into entities.
 * Calls on Client build a path from the account id, the user id and their arguments, log it, send
 * it through ControlledGetAsync, and pass the text from ValidateResponseAsync to an XML or scalar
 * parser. All report queries differ only in their path and go through GetReportSetFromAsync. Lists
 * of strings go through GetStringsAsync. The JSON calls use clientCore instead: they check the
 * status with EnsureSuccessStatusCode and read or post models directly. GetAppDashboard and
 * GetReportSet take a string that is already in hand, so XML stored earlier can be parsed without
 * a request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
	/// Reads apps, dashboards and reports from the server. Entity replies come as XML inside the
	/// reply's root element; the model rows (users, survey data, offline jobs) travel as JSON on
	/// clientCore, as the record queue does.
	/// </summary>
	public class RestAppService : BaseService, IAppService
	{
		#region Constructors
		/// <summary>
		/// BaseService keeps the principal, which supplies the account and user ids that the Client
		/// calls put into their paths.
		/// </summary>
		public RestAppService(Principal principal)
			: base(principal)
		{
		}
		#endregion
		#region Methods - Public
		public async Task<Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>>> GetAppBuildersAsync(CancellationToken cancellationToken)
		{
			var uri = string.Format("GetAppBuilders/{0}/{1}", Principal.Identity.AccountId, Principal.Identity.UserId);
			uri.LogEndPoint();

			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
			{
				// The reply is read as three sections in a fixed order (apps, skins and quick
				// actions), and they fill the tuple's three items in that order. If the Apps,
				// Skins or QuickActions element is missing, Element returns null and the call
				// throws.
				var xml = XElement.Parse(await ValidateResponseAsync(response));

				return new Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>>(
					xml.Element("Apps").Elements("App").Select(app => new AppInfo
					{
						Id = int.Parse(GetElementValue(app, "ID")),
						Name = GetElementValue(app, "Name"),
						Description = GetElementValue(app, "Description"),
						// An empty IconURI means the app has no icon.
						IconUri = GetElementValue(app, "IconURI") == "" ? null : new Uri(GetElementValue(app, "IconURI")),
						Color = int.Parse(GetElementValue(app, "Color")),
						DefaultSkinId = int.Parse(GetElementValue(app, "DefaultSkinID")),
						ShowAllReportFilters = int.Parse(GetElementValue(app, "ShowAllReportFilters"))
					}).ToList(),
					xml.Element("Skins").Elements("Skin").Select(SkinHelper.ParseSkin).ToList(),
					xml.Element("QuickActions").Elements("QuickAction").Select(QuickActionHelper.ParseQuickAction).ToList());
			}
		}
		public async Task<App> GetAppDashboardAsync(int appId, CancellationToken cancellationToken)
		{
			// Unlike the app list, this path puts appId between the account id and the user id.
			var uri = string.Format("GetAppDashboard/{0}/{1}/{2}", Principal.Identity.AccountId, appId, Principal.Identity.UserId);
			uri.LogEndPoint();

			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return GetAppDashboard(await ValidateResponseAsync(response));
		}
		public App GetAppDashboard(string xml)
		{
			// Value and Threshold are parsed with the invariant culture, so "12.5" gives 12.5 on
			// any device locale. Skins are parsed by the same SkinHelper.ParseSkin that the app
			// list uses.
			var root = XElement.Parse(xml);

			return new App
			{
				Id = int.Parse(GetElementValue(root, "ID")),
				Name = GetElementValue(root, "Name"),
				Gauges = root.Element("Gauges").Elements("Gauge").Select(gauge => new GaugeInfo
				{
					Label = GetElementValue(gauge, "Label"),
					Value = float.Parse(GetElementValue(gauge, "Value"), CultureInfo.InvariantCulture),
					Threshold = float.Parse(GetElementValue(gauge, "Threshold"), CultureInfo.InvariantCulture),
					Color = int.Parse(GetElementValue(gauge, "Color")),
					ReportId = int.Parse(GetElementValue(gauge, "ReportID"))
				}).ToList(),
				Summaries = root.Element("Summaries").Elements("Summary").Select(summary => new Summary
				{
					Title = GetElementValue(summary, "Title"),
					Value = float.Parse(GetElementValue(summary, "Value"), CultureInfo.InvariantCulture),
					IsFromDevice = bool.Parse(GetElementValue(summary, "IsFromDevice")),
					Color = int.Parse(GetElementValue(summary, "Color")),
					ReportId = int.Parse(GetElementValue(summary, "ReportID"))
				}).ToList(),
				Reports = root.Element("Reports").Elements("Report").Select(report => new Report
				{
					Id = int.Parse(GetElementValue(report, "ID")),
					SkinId = int.Parse(GetElementValue(report, "SkinID")),
					Title = GetElementValue(report, "Title"),
					SkinAction = (SkinAction)int.Parse(GetElementValue(report, "SkinAction")),
					SkinFieldId = GetElementValue(report, "SkinFieldID"),
					MassCloseSkinId = int.Parse(GetElementValue(report, "MassCloseSkinID")),
					// DataType carries the column type name: DateTime, Number or String.
					Filters = report.Element("Filters").Elements("Filter").Select(filter => new ReportFilter
					{
						Name = GetElementValue(filter, "Name"),
						Type = (ReportColumnDataType)Enum.Parse(typeof(ReportColumnDataType), GetElementValue(filter, "DataType"))
					}).ToList()
				}).ToList(),
				Skins = root.Element("Skins").Elements("Skin").Select(SkinHelper.ParseSkin).ToList()
			};
		}
		public async Task<ReportSet> GetReportSetAsync(int reportId, int startIndex, CancellationToken cancellationToken)
		{
			// startIndex comes last in the path, after the user id, and the reply is parsed like
			// every other report set.
			var uri = string.Format("GetReportData/{0}/{1}/{2}/{3}", Principal.Identity.AccountId, reportId, Principal.Identity.UserId, startIndex);
			return await GetReportSetFromAsync(uri, cancellationToken);
		}
		public async Task<ReportSet> GetReportSetXMLAsync(int reportId, int skinId, CancellationToken cancellationToken)
		{
			// This variant carries the skin id in the place where the paged query carries the
			// start index.
			var uri = string.Format("GetReportDataXML/{0}/{1}/{2}/{3}", Principal.Identity.AccountId, reportId, skinId, Principal.Identity.UserId);
			return await GetReportSetFromAsync(uri, cancellationToken);
		}
		/// <summary>
		/// Filter values go by position, matching the report's first and second filter; a null
		/// value leaves that filter out.
		/// </summary>
		public async Task<ReportSet> GetReportSetFilteredAsync(int reportId, string filter1, string filter2, CancellationToken cancellationToken)
		{
			// Each value is escaped, so "A&B" is sent as "A%26B" and cannot split the query. A
			// null value is sent as an empty parameter, for example "filter1=&filter2=x".
			var uri = string.Format("GetReportDataFiltered/{0}/{1}/{2}?filter1={3}&filter2={4}", Principal.Identity.AccountId, reportId, Principal.Identity.UserId,
				filter1 == null ? "" : Uri.EscapeDataString(filter1), filter2 == null ? "" : Uri.EscapeDataString(filter2));
			return await GetReportSetFromAsync(uri, cancellationToken);
		}
		/// <summary>
		/// The filters are packed as "name~value|name~value".
		/// </summary>
		public async Task<ReportSet> GetReportSetFilteredCompleteAsync(int id, string filters, CancellationToken token)
		{
			// The whole packed string is escaped as one query value, so its '|' separators travel
			// as "%7C" and the server sees a single filters parameter.
			var uri = string.Format("GetReportDataFilteredComplete/{0}/{1}/{2}?filters={3}", Principal.Identity.AccountId, id, Principal.Identity.UserId, Uri.EscapeDataString(filters));
			return await GetReportSetFromAsync(uri, token);
		}
		public ReportSet GetReportSet(string xml)
		{
			// Every report query above and any stored report XML become a ReportSet by this same
			// ReportHelper parse.
			return ReportHelper.ParseReportSet(xml);
		}
		public async Task<IList<string>> GetFilterValuesAsync(string fieldName, int reportId, CancellationToken cancellationToken)
		{
			// The field name is escaped because it goes into the query string.
			var uri = string.Format("GetFilterValues/{0}/{1}/{2}?field={3}", Principal.Identity.AccountId, reportId, Principal.Identity.UserId, Uri.EscapeDataString(fieldName));
			return await GetStringsAsync(uri, cancellationToken);
		}
		/// <summary>
		/// vals holds "fieldId·value" pairs joined by '¶'; the reply lists the field ids whose value
		/// another record of the module already has.
		/// </summary>
		public async Task<IList<string>> CheckDuplicateFields(int moduleId, string vals, string curid, CancellationToken cancellationToken)
		{
			// vals is escaped, so its '·' and '¶' separators travel as UTF-8 percent escapes.
			// curid goes into the path as given, between the module id and the user id.
			var uri = string.Format("CheckDuplicates/{0}/{1}/{2}/{3}?vals={4}", Principal.Identity.AccountId, moduleId, curid, Principal.Identity.UserId, Uri.EscapeDataString(vals));
			return await GetStringsAsync(uri, cancellationToken);
		}
		public async Task<int> GetPing(CancellationToken cancellationToken)
		{
			var uri = string.Format("Ping/{0}/{1}", Principal.Identity.AccountId, Principal.Identity.UserId);
			uri.LogEndPoint();

			// The reply body is a bare integer.
			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return int.Parse(await ValidateResponseAsync(response));
		}
		public async Task<int> ResolveLog(string sids, CancellationToken cancellationToken)
		{
			var uri = string.Format("ResolveLog/{0}/{1}/{2}", Principal.Identity.AccountId, sids, Principal.Identity.UserId);
			uri.LogEndPoint();

			// sids goes into the path as given, and the reply body is a bare integer.
			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return int.Parse(await ValidateResponseAsync(response));
		}
		public async Task<bool> ValidateImage(string guid, CancellationToken cancellationToken)
		{
			var uri = string.Format("ValidateImage/{0}/{1}/{2}", Principal.Identity.AccountId, guid, Principal.Identity.UserId);
			uri.LogEndPoint();

			// bool.Parse accepts only "True" or "False", in any case and with surrounding white
			// space; any other body throws a FormatException.
			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return bool.Parse(await ValidateResponseAsync(response));
		}
		public async Task<string> GetNotesLogDataAsync(string moduleId, string systemId, CancellationToken cancellationToken)
		{
			var uri = string.Format("GetNotesLog/{0}/{1}/{2}/{3}", Principal.Identity.AccountId, moduleId, systemId, Principal.Identity.UserId);
			uri.LogEndPoint();

			// The notes log is returned as the raw reply text, with no parsing.
			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return await ValidateResponseAsync(response);
		}
		public async Task<IEnumerable<UserData>> LoadUserDataAsync(int accountId, string sinceDate, CancellationToken cancellationToken)
		{
			// From here on the calls use clientCore and JSON rather than Client and XML. A null
			// sinceDate sends an empty "since=" parameter.
			using (var response = await clientCore.GetAsync("api/users/" + accountId + "?since=" + Uri.EscapeDataString(sinceDate ?? ""), cancellationToken))
			{
				// A status outside the success range throws HttpRequestException before the body
				// is read.
				response.EnsureSuccessStatusCode();
				return await response.Content.ReadAsAsync<List<UserData>>(cancellationToken);
			}
		}
		public async Task SendAllData(SurveyDB surveyData, CancellationToken cancellationToken)
		{
			// The whole SurveyDB is posted as the JSON body, and only the status of the reply is
			// checked.
			using (var response = await clientCore.PostAsJsonAsync("api/alldata", surveyData, cancellationToken))
				response.EnsureSuccessStatusCode();
		}
		public async Task<MobileOfflineQueue> QueueOfflineRecord(int appId)
		{
			// The job is stamped with the principal's ids and the device's local time, and the
			// method returns the job as the server sends it back.
			var job = new MobileOfflineQueue { AccountId = Principal.Identity.AccountId, UserId = Principal.Identity.UserId, AppId = appId, AddedDate = DateTime.Now };

			using (var response = await clientCore.PostAsJsonAsync("api/offline", job))
			{
				response.EnsureSuccessStatusCode();
				// The offline calls take no cancellation token, so each runs until its request
				// completes.
				return await response.Content.ReadAsAsync<MobileOfflineQueue>();
			}
		}
		public async Task<MobileOfflineQueue> CheckOfflineProgress(int queRecId)
		{
			// The job's current state is read back from the server by its queue id.
			using (var response = await clientCore.GetAsync("api/offline/" + queRecId))
			{
				response.EnsureSuccessStatusCode();
				return await response.Content.ReadAsAsync<MobileOfflineQueue>();
			}
		}
		public async Task<Stream> GetOfflineZipFile(int queRecId)
		{
			// The response is not disposed, since that would dispose the content that the returned
			// stream reads from; the caller owns the stream.
			var response = await clientCore.GetAsync("api/offline/" + queRecId + "/zip");
			response.EnsureSuccessStatusCode();
			return await response.Content.ReadAsStreamAsync();
		}
		public async Task KillOfflineProcess(int queRecId)
		{
			// The POST carries no content, and only the status is checked.
			using (var response = await clientCore.PostAsync("api/offline/" + queRecId + "/kill", null))
				response.EnsureSuccessStatusCode();
		}
		#endregion
		#region Methods - Private
		private async Task<ReportSet> GetReportSetFromAsync(string uri, CancellationToken cancellationToken)
		{
			// Every report query is logged here, so none of them logs its own path.
			uri.LogEndPoint();

			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return GetReportSet(await ValidateResponseAsync(response));
		}
		private async Task<IList<string>> GetStringsAsync(string uri, CancellationToken cancellationToken)
		{
			uri.LogEndPoint();

			// Only direct children named "string" are read, each as its text: a root holding
			// string children "A" and "B" gives ["A", "B"], and children with other names are
			// skipped.
			using (var response = await Client.ControlledGetAsync(uri, cancellationToken))
				return XElement.Parse(await ValidateResponseAsync(response)).Elements("string").Select(item => item.Value).ToList();
		}
		#endregion
	}
}
