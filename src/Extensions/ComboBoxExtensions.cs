/*
 * Binds an array to a WinForms ComboBox with suggest-append autocomplete and widens its drop-down
 * to fit the widest item. When the element type implements INullSelectable, a NullSelectable entry
 * is put first so the user can choose no value. The width step then measures that longer list,
 * including the added entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CalroLia.Models.ProfileModels;

namespace CalroLia.Extensions
{
    public static class ComboBoxExtensions
    {
        public static void AssignData<T>(this ComboBox comboBox, T[] source) where T : class
        {
            comboBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            comboBox.AutoCompleteSource = AutoCompleteSource.ListItems;

            // The check is on the declared type T, so the branch is decided once for the whole
            // array, not per item.
            var typeIsNullSelectable = typeof(INullSelectable).IsAssignableFrom(typeof(T));
            if (typeIsNullSelectable)
            {
                var dataSource = source.Cast<INullSelectable>().ToList();
                dataSource.Insert(0, new NullSelectable());
                comboBox.DataSource = dataSource;
                comboBox.AdjustBoxDropListWidthIfRequired(dataSource);
                return;
            }
            
            comboBox.DataSource = source;
            comboBox.AdjustBoxDropListWidthIfRequired(source);
        }

        private static void AdjustBoxDropListWidthIfRequired<T>(this ComboBox comboBox, IEnumerable<T> values)
            where T : class
        {
            // Resetting to the box width first means the result below is never narrower than the
            // box, and a wider value left over from an earlier binding does not persist.
            comboBox.DropDownWidth = comboBox.Width;

            // The Graphics object is only needed for text measurement, and it is disposed when the
            // block ends.
            using (var g = comboBox.CreateGraphics())
            {
                var width = comboBox.DropDownWidth >= comboBox.Width
                    ? comboBox.DropDownWidth
                    : comboBox.Width;
                // Measured text width plus 20 px of padding; a value measuring 180 px asks for
                // 200. An empty list asks for nothing and keeps the box width.
                var maxWidth = values.Select(t =>
                    (int) Math.Round(g.MeasureString(t.ToString(), comboBox.Font).Width) + 20).DefaultIfEmpty().Max();
                comboBox.DropDownWidth = maxWidth <= width ? width : maxWidth;
            }
        }
    }
}
