/*
 * A dialog that lists related documents under their module names and opens a tapped document's URL
 * with a view intent. The documents come through the static RelatedDocument setter, which has to
 * be set before the dialog is shown, because OnCreateDialog hands its value to
 * RelatedDocumentsAdapter, which flattens it into rows once. The adapter raises DocumentClick with
 * the Document behind a tapped row, and OpenDocument turns that into an intent. Module rows get no
 * click handler, so only document rows react to a tap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Apps;
using Obbevan.eApp.Mobile.UI.Common;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// Lists the documents related to the open record, each module's name above its documents.
    /// A tap on a document opens its URL in the app that shows such links.
    /// </summary>
    public class RelatedDocumentsDialogFragment : BaseDialogFragment
    {
        /// <summary>
        /// Shared by every instance and kept after the dialog closes, so a later dialog shows the
        /// same documents until the setter is called again.
        /// </summary>
        private static RelatedDocuments _relatedDocument;

        /// <summary>
        /// Static, so it is set just before the dialog is shown and read when the dialog makes
        /// its list.
        /// </summary>
        public static RelatedDocuments RelatedDocument
        {
            set
            {
                _relatedDocument = value;
            }
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_recycler_view, null);

            // The rows are built from the static value when the dialog is created, so setting
            // RelatedDocument while it is open does not change the list.
            var adapter = new RelatedDocumentsAdapter(_relatedDocument);
            adapter.DocumentClick += (sender, document) => OpenDocument(document);

            var recycler = dialogView.FindViewById<RecyclerView>(Resource.Id.recyclerView);
            recycler.SetLayoutManager(new ListLinearLayoutManager(Activity));
            recycler.SetAdapter(adapter);

            return new AlertDialog.Builder(Activity)
                .SetTitle(Resource.String.survey_related_documents_title)
                .SetView(dialogView)
                .SetPositiveButton(Android.Resource.String.Ok, (sender, e) => { })
                .Create();
        }

        private void OpenDocument(Document document)
        {
            // A document with a blank or missing URL is ignored, so tapping it opens nothing.
            if (string.IsNullOrWhiteSpace(document.URL))
            {
                return;
            }

            // The URL is parsed as given, and ActionView leaves it to the system to choose the app
            // that handles it.
            StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(document.URL)));
        }

        /// <summary>
        /// One row per module name that is given, followed by one row per document of that
        /// module; modules without documents are left out, as GetAllRelatedDocuments leaves them.
        /// </summary>
        private class RelatedDocumentsAdapter : RecyclerView.Adapter
        {
            private const int ModuleRow = 0;
            private const int DocumentRow = 1;

            /// <summary>
            /// Each row is a pair in which only one half is set: Item1 holds a module heading's
            /// name, Item2 a document.
            /// </summary>
            private readonly List<Tuple<string, Document>> _rows = new List<Tuple<string, Document>>();

            public RelatedDocumentsAdapter(RelatedDocuments relatedDocuments)
            {
                // A null RelatedDocuments or a null module list gives no rows. For example, module
                // A with two documents, module B with none, and an unnamed module C with one
                // document give four rows: A, then three document rows.
                var modules = relatedDocuments?.DocumentModules ?? new List<DocumentModule>();
                foreach (var module in modules.Where(m => m != null && m.Documents != null && m.Documents.Count != 0))
                {
                    if (!string.IsNullOrWhiteSpace(module.Name))
                    {
                        _rows.Add(Tuple.Create(module.Name, (Document)null));
                    }

                    foreach (var document in module.Documents.Where(d => d != null))
                    {
                        _rows.Add(Tuple.Create((string)null, document));
                    }
                }
            }

            public event EventHandler<Document> DocumentClick;

            public override int ItemCount => _rows.Count;

            public override int GetItemViewType(int position)
            {
                // The view type follows from which half of the pair is set, so a null Item2 always
                // means a heading.
                return _rows[position].Item2 == null ? ModuleRow : DocumentRow;
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                // A document row shows the document's name, or its URL when the name is blank.
                var row = _rows[position];
                ((ViewHolder)holder).Text.Text = row.Item2 == null ? row.Item1 : (string.IsNullOrWhiteSpace(row.Item2.Name) ? row.Item2.URL : row.Item2.Name);
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                var inflater = LayoutInflater.FromContext(parent.Context);
                if (viewType == ModuleRow)
                {
                    return new ViewHolder(inflater.Inflate(Resource.Layout.related_document_module, parent, false), null);
                }

                // Only document rows are given a click callback.
                return new ViewHolder(inflater.Inflate(Resource.Layout.related_document_item, parent, false), OnDocumentClick);
            }

            private void OnDocumentClick(int position)
            {
                // AdapterPosition can be -1 while a row is being removed or rebound, and the
                // bounds check drops such taps.
                if (position >= 0 && position < _rows.Count && _rows[position].Item2 != null)
                {
                    DocumentClick?.Invoke(this, _rows[position].Item2);
                }
            }

            private class ViewHolder : RecyclerView.ViewHolder
            {
                public ViewHolder(View itemView, Action<int> clickCallback) : base(itemView)
                {
                    // Both row layouts are a single text view.
                    Text = (TextView)itemView;
                    if (clickCallback != null)
                    {
                        // The position is read when the tap happens, not when the row is bound, so
                        // a reused holder reports the row it currently shows.
                        itemView.Click += (sender, e) => clickCallback(AdapterPosition);
                    }
                }

                public TextView Text { get; }
            }
        }
    }
}
