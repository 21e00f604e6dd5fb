/*
 * A BindingList that raises BeforeRemove with an item's index while that item is still in the
 * list, then removes it.
 */
using System.ComponentModel;

namespace CyleNia.TIProGUI
{
    public class BindingListWithRemoving<T> : System.ComponentModel.BindingList<T>
    {
        protected override void RemoveItem(int index)
        {
            if (BeforeRemove != null)
                BeforeRemove(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
            base.RemoveItem(index);
        }

        public event System.EventHandler<ListChangedEventArgs> BeforeRemove;
    }
}
