/*
 * Removes every Thumb child from a Grid or Canvas, such as the handles c_thumb_creation adds, and
 * leaves all other children in place. Both methods collect matches first and remove them in a
 * second pass, because removing from Children while enumerating it would throw.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ElvoLio
{
    /// <summary>
    /// Takes away the handles added by c_thumb_creation; all Thumb children go, whatever their
    /// names.
    /// </summary>
    internal class c_thumb_remove
    {
        /// <summary>
        /// Returns at once for a null Grid. All the work runs synchronously before the returned
        /// task completes.
        /// </summary>
        public async Task RemoveAllThumbs(Grid parentGrid)
        {
            if (parentGrid == null)
                return;

            System.Collections.Generic.List<UIElement> thumbsToRemove = new System.Collections.Generic.List<UIElement>();

            foreach (UIElement child in parentGrid.Children)
            {
                if (child is Thumb)
                {
                    thumbsToRemove.Add(child);
                }
            }

            foreach (Thumb thumb in thumbsToRemove)
            {
                parentGrid.Children.Remove(thumb);
            }
        }
        /// <summary>
        /// Uses the same two-pass removal for handles placed on a Canvas.
        /// </summary>
        public void RemoveAllThumbsCanvas(Canvas parentCanvas)
        {
            System.Collections.Generic.List<UIElement> thumbsToRemove = new System.Collections.Generic.List<UIElement>();

            foreach (UIElement child in parentCanvas.Children)
            {
                if (child is Thumb)
                {
                    thumbsToRemove.Add(child);
                }
            }

            foreach (UIElement thumb in thumbsToRemove)
            {
                parentCanvas.Children.Remove(thumb);
            }
        }
    }
}
