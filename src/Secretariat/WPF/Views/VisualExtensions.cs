/*
 * Searches a WPF visual tree depth-first from the given element. Before reading each
 * FrameworkElement's children, it applies that element's template so the template's parts are
 * counted. One search returns the first element whose runtime type is exactly T, within 15 levels.
 * The other collects every element assignable to T, at any depth, in pre-order. Both searches
 * include the starting element.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Secretariat.WPF.Views {
    /// <summary>
    /// Exetnsion methods to find first or all descendants of the specified type
    /// </summary>
    static public class VisualExtensions {
        /// <summary>
        ///   Find first descendant of T type - max depth 15 levels
        /// </summary>
        static public T GetDescendantByType<T>(this Visual element) where T : class {
            return element.GetDescendantByType<T>(0, 15);
        }

        /// <summary>
        ///   Find first descendant of T type
        /// </summary>
        static private T GetDescendantByType<T>(this DependencyObject element, int currentDepth, int maxDepth = 15) where T : class {
            // The root is depth 0, so with maxDepth 15 only depths 0 to 14 are examined.
            if (element == null || currentDepth >= maxDepth) return null;
            // Exact type comparison, so an element derived from T is not matched here.
            if (element.GetType() == typeof(T)) return element as T;

            T foundElement = null;

            try {
                (element as FrameworkElement)?.ApplyTemplate();
            } catch (Exception) {
            }

            
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++) {
                var child = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = child.GetDescendantByType<T>(currentDepth + 1, maxDepth);
                if (foundElement != null) break;
            }

            return foundElement;
        }

        /// <summary>
        ///   Find all descendants of T type
        /// </summary>
        static public IList<T> GetDescendantsByType<T>(this Visual element) where T : class {

            var descendants = new List<T>();
            if (element == null) return descendants;

            try {
                if (element is T)
                    descendants.Add((T) (object) element);
                (element as FrameworkElement)?.ApplyTemplate();
            } catch (Exception) {
            }


            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++) {
                // A child that is not a Visual becomes null, and the recursive call returns an
                // empty list for it.
                var child = VisualTreeHelper.GetChild(element, i) as Visual;
                var found = child.GetDescendantsByType<T>();
                if (found != null) descendants.AddRange(found);
            }
            return descendants;
        }
    }
}
