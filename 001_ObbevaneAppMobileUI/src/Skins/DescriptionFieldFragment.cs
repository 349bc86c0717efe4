using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Obbevan.eApp.Mobile.UI.Skins
{
    /// <summary>
    /// Edits the description of a timer entry, as the timer's settings describe it: a relationship
    /// or a list field picks one of Items, any other type is typed. DoneCallback gets the text that
    /// the timer stores, which may hold none of the timer value's own separators: a relationship
    /// comes as "id::::name", and '·', '|' and '¬' typed into a text become spaces.
    /// </summary>
    public class DescriptionFieldFragment : BaseDialogFragment
    {
        private const string RelationshipType = "Relationship";

        public Action<string> DoneCallback { get; set; }

        /// <summary>
        /// The form field whose entry is described; the "position" argument is its row.
        /// </summary>
        public string FieldId { get; set; }

        /// <summary>
        /// The relationship item chosen so far, for a relationship description.
        /// </summary>
        public RelationshipItem SelectedItem { get; set; }

        /// <summary>
        /// The list item chosen so far, for a list description.
        /// </summary>
        public string SelectedItem_dd { get; set; }

        /// <summary>
        /// The timer's module and its description module, as "{module}987789{description module}".
        /// </summary>
        public string SkinId { get; set; }

        /// <summary>
        /// The type of the description field, as the server names field types.
        /// </summary>
        public string DescType { get; set; }

        /// <summary>
        /// The description typed so far.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The choices of a list description; a relationship's are "id·name".
        /// </summary>
        public List<string> Items { get; set; }

        /// <summary>
        /// The relationship items chosen in this dialog, by id.
        /// </summary>
        public Dictionary<int, RelationshipItem> SelectedRels { get; set; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The callback and choices are set in code and cannot go in the saved state.
            RetainInstance = true;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var items = (Items ?? new List<string>()).Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
            if (items.Count == 0)
            {
                return CreateTextDialog();
            }

            if (DescType == RelationshipType)
            {
                var relationships = items.Select(i => RelationshipItem.Parse(i, true)).ToList();
                return CreateListDialog(relationships.Select(r => r.Name ?? r.Id.ToString()).ToArray(), index =>
                {
                    var item = relationships[index];
                    SelectedItem = item;
                    if (SelectedRels != null)
                    {
                        SelectedRels[item.Id] = item;
                    }

                    // '·' separates the timer's entries, so the timer keeps "::::" in its place.
                    Done(item.ToString().Replace("·", "::::"));
                });
            }

            return CreateListDialog(items.ToArray(), index =>
            {
                SelectedItem_dd = items[index];
                Done(Clean(items[index]));
            });
        }

        private Dialog CreateTextDialog()
        {
            var view = Activity.LayoutInflater.Inflate(Resource.Layout.fragment_description, null);
            var text = view.FindViewById<EditText>(Resource.Id.descriptionEntry);
            text.Text = Value;
            return new AlertDialog.Builder(Activity)
                .SetTitle(Resource.String.mobapp_description)
                .SetView(view)
                .SetNegativeButton(Android.Resource.String.Cancel, (EventHandler<DialogClickEventArgs>)null)
                .SetPositiveButton(Android.Resource.String.Ok, (sender, e) =>
                {
                    Value = text.Text;
                    Done(Clean(text.Text));
                })
                .Create();
        }

        private Dialog CreateListDialog(string[] names, Action<int> chosen)
        {
            return new AlertDialog.Builder(Activity)
                .SetTitle(Resource.String.mobapp_description)
                .SetItems(names, (sender, e) => chosen(e.Which))
                .SetNegativeButton(Android.Resource.String.Cancel, (EventHandler<DialogClickEventArgs>)null)
                .Create();
        }

        private void Done(string description)
        {
            DoneCallback?.Invoke(description);
        }

        /// <summary>
        /// '·' separates the timer's entries, '|' their parts and '¬' marks the first one.
        /// </summary>
        private static string Clean(string text)
        {
            return new string((text ?? string.Empty).Select(c => c == '·' || c == '|' || c == '¬' ? ' ' : c).ToArray()).Trim();
        }
    }
}
