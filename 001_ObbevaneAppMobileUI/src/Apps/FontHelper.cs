using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Widget;
using Android.Graphics;
using Android.Views;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Mobile.UI.Apps {

	public class FontHelper {

		/// <summary>
		/// Hides constructor.
		/// </summary>
		private FontHelper() {

		}

		/// <summary>
		/// Set label size using font settings attribute.
		/// </summary>
		/// <param name="label">The target label.</param>
		/// <param name="max">Maximum value of font size counting</param>
		public static void SetFontSize(TextView label, int max = 0) {
			// The computed size is applied in pixels because TextSize is read in pixels; using sp
			// here would scale the size a second time.
			label.SetTextSize(Android.Util.ComplexUnitType.Px, GetNewSize(label, label.TextSize, max));
		}

		/// <summary>
		/// Each label's size before its first scaling, so that a label set again (a rebound row, a
		/// refreshed screen) scales from it rather than from its scaled size. Held weakly, so an
		/// entry goes with its label.
		/// </summary>
		private static readonly ConditionalWeakTable<View, object> sizeDict = new ConditionalWeakTable<View, object>();

		private static float GetNewSize(View view, float size, int max) {
			if (!sizeDict.TryGetValue(view, out var originalSize)) {
				sizeDict.Add(view, originalSize = size);
			}
			return GetNewSize((float)originalSize, max);
		}

		public static float GetNewSize(float size, int max = 0) {
			var result = size;
			var settingsSize = SettingsManager.FontSize;
			// A positive max caps the setting and zero means no cap, so FontSize 5 with max 3
			// scales as level 3.
			settingsSize = settingsSize > max && max > 0 ? max : settingsSize;
			// Each level above 1 multiplies by 1.2, so level 3 turns 10px into 14.4px; levels 1
			// and below leave the size unchanged.
			for (var i = 1; i < settingsSize; i++) {
				result = result * 1.2f;
			}
			return result;
		}

	}
}
