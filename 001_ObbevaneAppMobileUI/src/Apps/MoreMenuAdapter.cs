using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using Android.App;
using Android.Views;
using Obbevan.eApp.Mobile.UI.Widgets;
using Obbevan.eApp.Entities;
using Java.Lang;
using Console = System.Console;
using Math = System.Math;
using Object = System.Object;
using String = System.String;
using Android.Support.V4.Content;

namespace Obbevan.eApp.Mobile.UI.Apps {

	public class MoreMenuAdapter : BaseAdapter<string> {

		/// <summary>
		/// View type for skins.
		/// </summary>
		private const int ViewTypeSkin = 1;

		/// <summary>
		/// View type for titles.
		/// </summary>
		private const int ViewTypeTitle = 0;

		/// <summary>
		/// View type for reports.
		/// </summary>
		private const int ViewTypeReport = 2;

		/// <summary>
		/// Skin cache request handler.
		/// </summary>
		private readonly Action<int> _cacheCallback;

		/// <summary>
		/// Skin id being cached
		/// </summary>
		private int _cachingSkinId;

		/// <summary>
		/// True when a skin is being cached.
		/// </summary>
		private bool _isSkinCaching;

		/// <summary>
		/// Layout inflator for creating custom view pod templates.
		/// </summary>
		private readonly LayoutInflater _layoutInflater;

		/// <summary>
		/// List of report menu items.
		/// </summary>
		private readonly IList<Report> _reports;

		/// <summary>
		/// List of background skins.
		/// </summary>
		private readonly IList<Skin> _skins;

		/// <summary>
		/// List of all background skins.
		/// </summary>
		private readonly IList<Skin> _allSkins;

		/// <summary>
		/// Initializes a new instance of the <see cref="Obbevan.eApp.Mobile.UI.Apps.MoreMenuAdapter"/> class.
		/// </summary>
		/// <param name="skins">The list of skins to be displayed by this adapter.</param>
		/// <param name="reports">The list of report menu items to be displayed by this adapter.</param>
		/// <param name="context">Context.</param>
		public MoreMenuAdapter(IList<Skin> skins, IList<Report> reports, Action<int> cacheCallback, Context context) {
			_cacheCallback = cacheCallback;
			_reports = reports;
			// Hidden skins are left out of the displayed list, and every position counts only the
			// visible ones; the index handed to the cache callback is one in the whole list.
			var activeSkins = new List<Skin>();
			foreach (Skin skin in skins) {
				if (!skin.HideSkin) {
					activeSkins.Add(skin); 
				}
			}
			_skins = activeSkins;
			_allSkins = skins;
			_layoutInflater = LayoutInflater.FromContext(context);
		}

		#region IAdapter

		public override long GetItemId(int position) {
			return position;
		}

		public override View GetView(int position, View convertView, ViewGroup parent) {
			View view;
			var type = GetItemViewType(position);
			if (type == ViewTypeSkin) {
				view = convertView ?? _layoutInflater.Inflate(Resource.Layout.skin_menu_item, parent, false);
				var skinCircle = view.FindViewById<CircleView>(Resource.Id.skinCircle);
				var skinProgressCircle = view.FindViewById<ProgressBar>(Resource.Id.cachingProgressBar);
				var skin = _skins[position-1];
				// While this skin is caching, the progress bar replaces the circle, so it cannot
				// be tapped again.
				if (_isSkinCaching && _cachingSkinId == skin.Id) {
					skinCircle.Visibility = ViewStates.Gone;
					skinProgressCircle.Visibility = ViewStates.Visible;
				} else {
					skinCircle.FillColor = skin.Cached ? new Color(ContextCompat.GetColor(view.Context, Resource.Color.primary_color_text)) : Color.Gray;
					// The tag holds the skin's index in all the app's skins, hidden ones included,
					// not the skin id, so the callback receives an index into the app's skin list.
					skinCircle.Tag = _allSkins.IndexOf(skin);
					// A recycled view may come from a row bound while its skin was caching, which
					// attached no handler, so the handler is detached before it is attached: each
					// view has exactly one subscription.
					skinCircle.Click -= OnCacheButtonClick;
					skinCircle.Click += OnCacheButtonClick;
					skinCircle.Visibility = ViewStates.Visible;
					skinProgressCircle.Visibility = ViewStates.Gone;
				}
			} else if (type == ViewTypeReport) {
				view = convertView ?? _layoutInflater.Inflate(Resource.Layout.report_menu_item, parent, false);
			} else {
				view = convertView ?? _layoutInflater.Inflate(Resource.Layout.pod_menu_title, parent, false);
			}
			var labelView = ((view as TextView) ?? view.FindViewById<TextView>(Resource.Id.label));
			labelView.Text = this[position];
			return view;
		}

		public override int GetItemViewType(int position) {
			if (!IsEnabled(position)) {
				return ViewTypeTitle;
			}
			// Positions past the skins title and the skins themselves are reports, because the
			// reports title is already returned as a title by IsEnabled.
			if ((position - 1) >= _skins.Count) {
				return ViewTypeReport;
			}
			return ViewTypeSkin;
		}

		public override bool IsEnabled(int position) {
			// Only the two section titles are disabled: position 0 and the position right after
			// the last skin.
			return position != 0 && (position-1) != _skins.Count;
		}

		/// <summary>
		/// The two extra rows are the section titles.
		/// </summary>
		public override int Count => _skins.Count+_reports.Count+2;

		public override int ViewTypeCount => 3;

		/// <summary>
		/// Layout is "Skins" title at 0, skins from 1, "Reports" title at skin count plus 1, then
		/// reports; with 3 skins, position 5 maps to report 0.
		/// </summary>
		public override string this[int position]=>position == 0 ? "Skins" : (position - 1) == _skins.Count ? "Reports" : ((position-1) < _skins.Count ? _skins[position - 1].Name : _reports[position - _skins.Count - 2].Title);

		#endregion

		private void OnCacheButtonClick(object sender, EventArgs e) {
			_cacheCallback?.Invoke((int)((View)sender).Tag);
		}

		public void SetCachedItem(int skinId) {
			// Single throws if no visible skin, or more than one, has this id.
			_skins.Single(s => s.Id == skinId).Cached = true;
		}

		/// <summary>
		/// Only one skin is tracked at a time; a new call replaces the previous id.
		/// </summary>
		public void SetCachingItem(int skinId, bool isCaching) {
			_cachingSkinId = skinId;
			_isSkinCaching = isCaching;
		}
		
	}
}
