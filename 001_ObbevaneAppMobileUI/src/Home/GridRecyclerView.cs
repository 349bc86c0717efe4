/*
 * A RecyclerView that sets up its own grid layout and works out the number of columns from its
 * measured width on every measure pass, with the first item always filling a whole row. Initialize
 * installs a GridLayoutManager that starts with one span, and OnMeasure then replaces that span
 * count. OnMeasure casts the layout manager to GridLayoutManager, so setting a layout manager of
 * any other type would make measuring throw.
 */
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Support.V7.Widget;
using Android.Views;
using System;

namespace Obbevan.eApp.Mobile.UI.Home
{
    internal class GridRecyclerView : RecyclerView
    {
        protected GridRecyclerView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            Initialize();
        }

        public GridRecyclerView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        public GridRecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public GridRecyclerView(Context context) : base(context)
        {
            Initialize();
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);

            var layoutManager = (GridLayoutManager)GetLayoutManager();
            // The column count is the measured width divided by the column width. For example,
            // 1080 px / 300 px gives 3 columns. Math.Max keeps at least one column when the view
            // is narrower than one column or its width is 0.
            layoutManager.SpanCount = Math.Max(1, MeasuredWidth / Resources.GetDimensionPixelSize(Resource.Dimension.recyclerViewColumnWidth));
        }

        private void Initialize()
        {
            // Tells RecyclerView that adapter changes never alter this view's own size.
            HasFixedSize = true;

            var layoutManager = new GridLayoutManager(Context, 1);
            layoutManager.SetSpanSizeLookup(new SpanSizeLookup(layoutManager));

            SetLayoutManager(layoutManager);
        }

        private class SpanSizeLookup : GridLayoutManager.SpanSizeLookup
        {
            private readonly GridLayoutManager _layoutManager;

            public SpanSizeLookup(GridLayoutManager layoutManager)
            {
                _layoutManager = layoutManager;
            }

            public override int GetSpanSize(int position)
            {
                // SpanCount is read when the lookup is called, so it follows the value OnMeasure
                // last set. With 3 columns, item 0 spans 3 and every other item spans 1.
                return position == 0 ? _layoutManager.SpanCount : 1;
            }
        }
    }
}
