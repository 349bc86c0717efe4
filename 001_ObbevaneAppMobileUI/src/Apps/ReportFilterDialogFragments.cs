/*
 * Report date filtering dialogs: a preset list turns a choice such as yesterday, last month or
 * year to date into a start and end DateTime, which it passes with the filter to DoneCallback. A
 * second dialog holds two rows, a from date and a to date, each picked through an Android date
 * picker. Choosing Custom in the preset list opens that second dialog. Its Done and Clear buttons
 * report back through a callback that the preset dialog forwards to DoneCallback. The filter and
 * the callbacks must be set before Show, because OnCreateDialog reads Filter.Name and the buttons
 * call the callbacks directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using Fragment = Android.Support.V4.App.Fragment;
using FragmentManager = Android.Support.V4.App.FragmentManager;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Skins;

namespace Obbevan.eApp.Mobile.UI.Apps
{
	/// <summary>
	/// Fixed two-row list where row 0 is the start date and row 1 is the end date. Tapping a row
	/// opens a date picker, and the row's clear button sets that slot back to null; either change
	/// redraws only the affected row.
	/// </summary>
	public class ReportCustomDateFilterAdapter : RecyclerView.Adapter
	{
		#region variables
		private readonly Fragment _fragment;
		/// <summary>
		/// Slot 0 backs StartDate and slot 1 backs EndDate, so the row position doubles as the
		/// array index; both slots are null until a date is picked or assigned.
		/// </summary>
		private readonly DateTime?[] _items = new DateTime?[2];
		#endregion

		#region constructor
		public ReportCustomDateFilterAdapter(Fragment fragment)
		{
			_fragment = fragment;
		}
		#endregion

		#region properties
		public DateTime? EndDate
		{
			get
			{
				return _items[1];
			}
			set
			{
				_items[1] = value;
			}
		}

		public DateTime? StartDate
		{
			get
			{
				return _items[0];
			}
			set
			{
				_items[0] = value;
			}
		}

		/// <summary>
		/// The row count stays at two whether or not any date is set; an empty slot is shown as a
		/// placeholder rather than hidden.
		/// </summary>
		public override int ItemCount => 2;
		#endregion

		#region private functions
		private void OnDateSelected(DateTime date, int position)
		{
			_items[position] = date;
			// Refreshes just this row so OnBindViewHolder re-reads the slot and shows the new date
			// text.
			NotifyItemChanged(position);
		}

		private void OnItemCleared(int position)
		{
			_items[position] = null;
			NotifyItemChanged(position);
		}

		private void OnItemSelected(int position)
		{
			var dialogFragment = new DatePickerDialogFragment();
			// The picker opens on the stored date, or on today when the slot is empty. The
			// position travels with the dialog so the done callback writes into the same slot it
			// was opened from.
			dialogFragment
				.SetDate(_items[position] != null ? (DateTime)_items[position] : DateTime.Today)
				.SetDoneCallback(OnDateSelected)
				.SetPosition(position)
				.Show(_fragment.FragmentManager, "reportCustomDatePickerDialog");
		}
		#endregion

		#region public functions
		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			var viewHolder = (ViewHolder)holder;

			// An empty slot shows the "from" string for row 0 and the "to" string for row 1; a set
			// slot shows its short date in the current culture.
			viewHolder.ItemText.Text = _items[position].HasValue ?
				       _items[position].Value.ToShortDateString()
				       : viewHolder.ItemText.Context.GetString(position == 0 ? Resource.String.from : Resource.String.to);
		}

		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
		{
			var inflater = LayoutInflater.FromContext(parent.Context);
			return new ViewHolder(
				inflater.Inflate(Resource.Layout.list_custom_report_filter_date_item, parent, false),
				OnItemSelected,
				OnItemCleared);
		}
		#endregion

		#region private classes
		/// <summary>
		/// SetDate, SetDoneCallback and SetPosition must all run before Show, because
		/// OnCreateDialog reads these fields to build the picker and its listener.
		/// </summary>
		private class DatePickerDialogFragment : BaseDialogFragment
		{
			private Action<DateTime, int> _callback;
			private DateTime _date;
			private int _position;

			public override Dialog OnCreateDialog(Bundle savedInstanceState)
			{
				// Android's picker takes zero-based months, so a DateTime in March (Month 3) is
				// passed as 2. The listener hands the picked date and the stored row position to
				// the callback.
				var dialog = new DatePickerDialog(
					Activity,
					(sender, e) => _callback(e.Date, _position),
					_date.Year,
					_date.Month - 1,
					_date.Day);

				return dialog;
			}

			public DatePickerDialogFragment SetDate(DateTime date)
			{
				_date = date;
				return this;
			}

			public DatePickerDialogFragment SetDoneCallback(Action<DateTime, int> callback)
			{
				_callback = callback;
				return this;
			}

			public DatePickerDialogFragment SetPosition(int position)
			{
				_position = position;
				return this;
			}
		}

		private class ViewHolder : RecyclerView.ViewHolder
		{
			public ViewHolder(View itemView, Action<int> selectCallback, Action<int> clearCallback)
				: base(itemView)
			{
				var clearButton = itemView.FindViewById<ImageButton>(Resource.Id.imageButton_delete);
				// AdapterPosition is read when the click happens, not when the handler is
				// attached, so a recycled holder reports the row it currently shows.
				clearButton.Click += (sender, e) => clearCallback(AdapterPosition);

				ItemText = itemView.FindViewById<TextView>(Resource.Id.textView_displayText);

				itemView.Click += (sender, e) => selectCallback(AdapterPosition);
			}

			public TextView ItemText { get; }
		}
		#endregion
	}

	/// <summary>
	/// Dialog around the two-row adapter. _startDate and _endDate hold the last confirmed range and
	/// are copied into the adapter each time the activity is created. Because of that copy, dates
	/// edited and then cancelled are replaced by the confirmed ones when the dialog is next shown.
	/// </summary>
	public class ReportCustomDateFilterDialogFragment : BaseDialogFragment
	{
		#region variables
		private Action<ReportFilter, DateTime?, DateTime?> _callback;
		private ReportFilter _filter;
		private RecyclerView _recycler;
		private ReportCustomDateFilterAdapter _recyclerAdapter;
		private DateTime? _endDate;
		private DateTime? _startDate;
		#endregion

		#region public functions
		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);

			// The adapter is built once and reused across shows; only its dates are reset from the
			// confirmed fields below.
			if (_recyclerAdapter == null)
			{
				_recyclerAdapter = new ReportCustomDateFilterAdapter(this);
			}

			_recyclerAdapter.EndDate = _endDate;
			_recyclerAdapter.StartDate = _startDate;

			// _recycler is assigned in OnCreateDialog, so that method must already have run when
			// this one executes.
			_recycler.SetAdapter(_recyclerAdapter);
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_recycler_view, null);

			_recycler = dialogView.FindViewById<RecyclerView>(Resource.Id.recyclerView);
			_recycler.SetLayoutManager(new ListLinearLayoutManager(Activity));

			// Clear reports two nulls and forgets the confirmed range. Cancel reports nothing.
			// Done stores the adapter's current dates as the confirmed range and reports them,
			// including a null end when only a start was picked.
			return new AlertDialog.Builder(Activity)
				.SetTitle(string.Format(GetString(Resource.String.filter_x), _filter.Name))
				.SetNeutralButton(Resource.String.clear, (sender, e) =>
				{
					// The chained assignment nulls both confirmed fields and passes null as the
					// start; the end argument is a literal null.
					_callback(_filter, _startDate = _endDate = null, null);
				})
				.SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { })
				.SetPositiveButton(Resource.String.done, (sender, e) => _callback(_filter, _startDate = _recyclerAdapter.StartDate, _endDate = _recyclerAdapter.EndDate))
				.SetView(dialogView)
				.Create();
		}

		public ReportCustomDateFilterDialogFragment SetCallback(Action<ReportFilter, DateTime?, DateTime?> callback)
		{
			_callback = callback;
			return this;
		}

		public ReportCustomDateFilterDialogFragment SetFilter(ReportFilter filter)
		{
			_filter = filter;
			return this;
		}
		#endregion

		#region protected classes
		/// <summary>
		/// Row holder with a checkmark tinted to the primary colour resource; a click reports the
		/// row's current adapter position.
		/// </summary>
		protected class ViewHolder : RecyclerView.ViewHolder
		{
			public ViewHolder(View itemView, Action<int> clickCallback)
				: base(itemView)
			{
				CheckmarkImage = itemView.FindViewById<ImageView>(Resource.Id.imageView_check);
				CheckmarkImage.SetColorFilter(new Color(ContextCompat.GetColor(CheckmarkImage.Context, Resource.Color.primary)));

				ItemText = itemView.FindViewById<TextView>(Resource.Id.textView_displayText);

				itemView.Click += (sender, e) => clickCallback(AdapterPosition);
			}

			public ImageView CheckmarkImage { get; private set; }
			public TextView ItemText { get; private set; }
		}
		#endregion
	}

	/// <summary>
	/// Preset date list built from localized labels mapped to options. Picking an entry either
	/// computes its range and reports it at once, or opens the custom dialog; in both cases this
	/// dialog then dismisses itself.
	/// </summary>
	public class ReportDateFilterDialogFragment : BaseDialogFragment
	{
		#region variables
		/// <summary>
		/// Keys are the localized labels. Two resources with the same text would make the
		/// dictionary initializer throw on the duplicate key.
		/// </summary>
		private IDictionary<string, ReportDateFilterOption> _items;
		private RecyclerView _recycler;
		private StringListAdapter _recyclerAdapter;
		private ReportCustomDateFilterDialogFragment _customDateFilterDialogFragment;
		private enum ReportDateFilterOption
		{
			Yesterday,
			Today,
			Tomorrow,
			LastWeek,
			CurrentWeek,
			NextWeek,
			LastMonth,
			CurrentMonth,
			NextMonth,
			LastYear,
			CurrentYear,
			NextYear,
			YearToDate,
			Custom
		}
		#endregion

		#region properties
		/// <summary>
		/// Must be set before the user picks an entry or presses Clear; it receives the filter and
		/// a range, or two nulls when cleared.
		/// </summary>
		public Action<ReportFilter, DateTime?, DateTime?> DoneCallback;

		public ReportFilter Filter { get; set; }

		public string SelectedItem { get; set; }
		#endregion

		#region private functions
		/// <summary>
		/// The first call creates the adapter and its selection handler. Later calls, for example
		/// after the retained fragment gets a new activity, only reload the labels and attach the
		/// existing adapter to the newly inflated recycler.
		/// </summary>
		private void BindData()
		{
			if (_recyclerAdapter == null)
			{
				_recyclerAdapter = new StringListAdapter(_items.Keys.ToList());
				_recyclerAdapter.SelectionChanged += (sender, e) =>
				{
					if (_items[e.Item] == ReportDateFilterOption.Custom)
					{
						// The custom dialog is created once and retained, and its callback is
						// wired only on creation. When it reports both dates as null (its Clear
						// button), the highlighted entry in this list is also cleared.
						if (_customDateFilterDialogFragment == null)
						{
							_customDateFilterDialogFragment = new ReportCustomDateFilterDialogFragment
							{
								RetainInstance = true
							};

							_customDateFilterDialogFragment.SetCallback((filter, startDate, endDate) =>
							{
								DoneCallback(filter, startDate, endDate);

								if ((startDate == null) && (endDate == null))
								{
									_recyclerAdapter.SelectedItem = null;
								}
							});
						}

						// Filter is passed again on every show, so the custom dialog's title and
						// callback use the current filter.
						_customDateFilterDialogFragment
							.SetFilter(Filter)
							.Show(FragmentManager, "reportCustomDateFilterDialog");
					}
					else
					{
						var dateRange = CalculateDateRange(_items[e.Item]);
						DoneCallback(Filter, dateRange.Item1, dateRange.Item2);
					}

					// Runs on both branches, so when Custom is chosen this list closes as soon as
					// the custom dialog is shown.
					Dismiss();
				};
			}
			else
			{
				_recyclerAdapter.SetItems(_items.Keys.ToList());
			}

			_recycler.SetAdapter(_recyclerAdapter);
		}
		#endregion

		#region private static functions
		/// <summary>
		/// Each range starts at midnight of its first day and ends one tick before midnight after
		/// its last day, making the end inclusive. Weeks start on Sunday because DayOfWeek.Sunday
		/// is 0. For a Wednesday the 17th, CurrentWeek runs 14–20, LastWeek 7–13 and NextWeek
		/// 21–27.
		/// </summary>
		private static Tuple<DateTime, DateTime> CalculateDateRange(ReportDateFilterOption option)
		{
			var today = DateTime.Today;
			var startDate = today;
			var endDate = today;

			// Custom has no case here, so it would leave both values at today's midnight.
			switch (option)
			{
				case ReportDateFilterOption.Yesterday:
					startDate = today.AddDays(-1);
					endDate = startDate.AddDays(1).AddTicks(-1);
					break;

				case ReportDateFilterOption.Today:
					startDate = today;
					endDate = startDate.AddDays(1).AddTicks(-1);
					break;

				case ReportDateFilterOption.Tomorrow:
					startDate = today.AddDays(1);
					endDate = startDate.AddDays(1).AddTicks(-1);
					break;

				case ReportDateFilterOption.LastWeek:
					startDate = today.AddDays(-(int)today.DayOfWeek - 7);
					endDate = startDate.AddDays(7).AddTicks(-1);
					break;

				case ReportDateFilterOption.CurrentWeek:
					startDate = today.AddDays(-(int)today.DayOfWeek);
					endDate = startDate.AddDays(7).AddTicks(-1);
					break;

				case ReportDateFilterOption.NextWeek:
					startDate = today.AddDays(7 - (int)today.DayOfWeek);
					endDate = startDate.AddDays(7).AddTicks(-1);
					break;

				case ReportDateFilterOption.LastMonth:
					// Subtracting Day - 1 moves to the first of the month before the month shift.
					// For example, 31 May becomes 1 May and then 1 April, and the end is the last
					// tick of 30 April.
					startDate = today.AddDays(1 - today.Day).AddMonths(-1);
					endDate = startDate.AddMonths(1).AddTicks(-1);
					break;

				case ReportDateFilterOption.CurrentMonth:
					startDate = today.AddDays(1 - today.Day);
					endDate = startDate.AddMonths(1).AddTicks(-1);
					break;

				case ReportDateFilterOption.NextMonth:
					startDate = today.AddDays(1 - today.Day).AddMonths(1);
					endDate = startDate.AddMonths(1).AddTicks(-1);
					break;

				case ReportDateFilterOption.LastYear:
					startDate = new DateTime(today.Year - 1, 1, 1);
					endDate = startDate.AddYears(1).AddTicks(-1);
					break;

				case ReportDateFilterOption.CurrentYear:
					startDate = new DateTime(today.Year, 1, 1);
					endDate = startDate.AddYears(1).AddTicks(-1);
					break;

				case ReportDateFilterOption.NextYear:
					startDate = new DateTime(today.Year + 1, 1, 1);
					endDate = startDate.AddYears(1).AddTicks(-1);
					break;

				case ReportDateFilterOption.YearToDate:
					startDate = new DateTime(today.Year, 1, 1);
					// Unlike CurrentYear, this range ends at the last tick of today rather than at
					// the end of the year.
					endDate = today.AddDays(1).AddTicks(-1);
					break;
			}

			return new Tuple<DateTime, DateTime>(startDate, endDate);
		}
		#endregion

		#region public functions
		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);

			BindData();
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// The fragment instance and its fields, including the adapter and the custom dialog,
			// survive configuration changes instead of being rebuilt.
			RetainInstance = true;

			_items = new Dictionary<string, ReportDateFilterOption>
			{
				{ GetString(Resource.String.yesterday), ReportDateFilterOption.Yesterday },
				{ GetString(Resource.String.today), ReportDateFilterOption.Today },
				{ GetString(Resource.String.tomorrow), ReportDateFilterOption.Tomorrow },
				{ GetString(Resource.String.last_week), ReportDateFilterOption.LastWeek },
				{ GetString(Resource.String.current_week), ReportDateFilterOption.CurrentWeek },
				{ GetString(Resource.String.next_week), ReportDateFilterOption.NextWeek },
				{ GetString(Resource.String.last_month), ReportDateFilterOption.LastMonth },
				{ GetString(Resource.String.current_month), ReportDateFilterOption.CurrentMonth },
				{ GetString(Resource.String.next_month), ReportDateFilterOption.NextMonth },
				{ GetString(Resource.String.last_year), ReportDateFilterOption.LastYear },
				{ GetString(Resource.String.current_year), ReportDateFilterOption.CurrentYear },
				{ GetString(Resource.String.next_year), ReportDateFilterOption.NextYear },
				{ GetString(Resource.String.year_to_date), ReportDateFilterOption.YearToDate },
				{ GetString(Resource.String.custom), ReportDateFilterOption.Custom }
			};
		}

		/// <summary>
		/// There is no Done button because selecting an entry commits it. Clear reports two nulls
		/// and removes the highlighted entry.
		/// </summary>
		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_recycler_view, null);

			_recycler = dialogView.FindViewById<RecyclerView>(Resource.Id.recyclerView);
			_recycler.SetLayoutManager(new ListLinearLayoutManager(Activity));

			return new AlertDialog.Builder(Activity)
				.SetTitle(string.Format(GetString(Resource.String.filter_x), Filter.Name))
				.SetNeutralButton(Resource.String.clear, (sender, e) =>
				{
					DoneCallback(Filter, null, null);
					_recyclerAdapter.SelectedItem = null;
				})
				.SetView(dialogView)
				.Create();
		}
		#endregion
	}
}
