using System.Windows;
using System.Windows.Media;

namespace WelvaLix.MessageMediationActivityLibrary.Design
{
	/// <summary>Finds named elements in a designer's visual tree.</summary>
	public static class VisualTreeUtils
	{
		/// <summary>
		/// The element of type T named name: the given element itself, or one of its visual children,
		/// searched breadth first down to depth levels below the direct children; null when none is.
		/// </summary>
		public static T GetNamedChild<T>(DependencyObject parent, string name, int depth) where T : FrameworkElement
		{
			var self = parent as T;
			if (self != null && self.Name == name) return self;
			if (parent == null || depth < 0) return null;
			var count = VisualTreeHelper.GetChildrenCount(parent);
			for (var i = 0; i < count; i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i) as T;
				if (child != null && child.Name == name) return child;
			}
			for (var i = 0; i < count; i++)
			{
				var found = GetNamedChild<T>(VisualTreeHelper.GetChild(parent, i), name, depth - 1);
				if (found != null) return found;
			}
			return null;
		}
	}
}
