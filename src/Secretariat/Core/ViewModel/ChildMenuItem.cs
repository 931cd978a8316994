using System;

namespace Secretariat.Core.ViewModel
{
	/// <summary>
	/// A menu item that registers itself with a <see cref="IMenuItemViewModel{TItem}"/> derived parent
	/// when it is selected.
	/// </summary>
	/// <typeparam name="T">Type of the parent view model's menu items.</typeparam>
	public abstract class ChildMenuItem<T> : MenuItem<T>
	{
		protected ChildMenuItem(IMenuItemViewModel<IMenuItem<T>> parent, T key, string displayName)
			: this(parent, key, displayName, AppIcon.Question)
		{
		}

		protected ChildMenuItem(IMenuItemViewModel<IMenuItem<T>> parent, T key, string displayName, AppIcon icon)
			: base(OnSelected, key, displayName, icon)
		{
			Parent = parent;
		}

		public IMenuItemViewModel<IMenuItem<T>> Parent { get; private set; }

		private static void OnSelected(MenuItem<T> obj)
		{
			((ChildMenuItem<T>)obj).OnItemSelect();
		}

		/// <summary>
		/// Run when this menu item is selected to become the current item.
		/// </summary>
		protected virtual void OnItemSelect()
		{
			Parent?.OnItemSelect(this);
		}

		public override void Cleanup()
		{
			base.Cleanup();
			// Drops the parent so a cleaned-up item no longer notifies it or keeps it alive.
			Parent = null;
		}
	}
}
