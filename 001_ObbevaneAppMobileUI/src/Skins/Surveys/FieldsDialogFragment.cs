using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Support.V7.Widget;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Apps;
using Obbevan.eApp.Mobile.UI.Common;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// A survey's fields edited in a dialog on the mobile-app form's rows (FormAdapter). The form
    /// edits a copy of the values, so Cancel leaves them as they were; Done hands the edited
    /// values to DoneButtonClick and keeps them for the next show. Read-only, the dialog only
    /// shows the values. Subclasses name the fields and the title.
    /// </summary>
    public abstract class FieldsDialogFragment : BaseDialogFragment
    {
        private IDictionary<string, string> _fieldValues;
        private bool _readOnly;
        private FormAdapter _formAdapter;

        public event Action<IDictionary<string, string>> DoneButtonClick;

        public bool ReadOnly
        {
            set
            {
                _readOnly = value;
            }
        }

        /// <summary>
        /// The values shown by field id; null shows an empty form.
        /// </summary>
        public IDictionary<string, string> FieldValues
        {
            set
            {
                _fieldValues = value;
            }
        }

        protected abstract IList<FieldInfo> Fields { get; }

        /// <summary>
        /// The skin whose owner, reference and relationship items the form's lists offer.
        /// </summary>
        protected abstract int SkinId { get; }

        protected abstract string Title { get; }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_recycler_view, null);
            var recycler = dialogView.FindViewById<RecyclerView>(Resource.Id.recyclerView);

            // The form belongs to no mobile-app screen, so it has no owner.
            _formAdapter = new FormAdapter(Fields, SkinId, null)
            {
                FieldValues = _fieldValues == null ? new Dictionary<string, string>() : new Dictionary<string, string>(_fieldValues),
                READONLY = _readOnly
            };

            recycler.SetLayoutManager(new ListLinearLayoutManager(Activity));
            recycler.SetAdapter(_formAdapter);

            var builder = new AlertDialog.Builder(Activity)
                .SetTitle(Title)
                .SetView(dialogView);

            if (_readOnly)
            {
                return builder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) => { }).Create();
            }

            return builder
                .SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { })
                .SetPositiveButton(Resource.String.done, (sender, e) =>
                {
                    _fieldValues = _formAdapter.FieldValues;
                    DoneButtonClick?.Invoke(_fieldValues);
                })
                .Create();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            _formAdapter = null;
        }
    }
}
