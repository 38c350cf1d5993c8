/*
 * Gives the view-state-backed StateManagedCollection one typed item type T: the indexer, Add and
 * enumeration cast through the base IList, and the overrides let the base class rebuild and mark
 * items of T when view state is loaded or saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;

namespace CustomControls
{
    public class StateManagedCollection<T> : StateManagedCollection where T : IStateManagedItem, new()
    {
        public T this[int index]
        {
            get { return (T)((IList)this)[index]; }
        }

        public void Add(T item)
        {
            ((IList)this).Add(item);
        }

        public new IEnumerator<T> GetEnumerator()
        {
            foreach (T item in (IEnumerable)this)
            {
                yield return item;
            }
        }

        /// <summary>
        /// The index is ignored: GetKnownTypes lists only T, so every known-type index means a new
        /// T.
        /// </summary>
        protected override object CreateKnownType(int index)
        {
            return new T();
        }

        protected override Type[] GetKnownTypes()
        {
            return new Type[] { typeof(T) };
        }

        protected override void SetDirtyObject(object o)
        {
            ((IStateManagedItem)o).SetDirty();
        }
    }
}
