/*
 * Keeps a typed list of row objects in step with an underlying DynamicObjectCollection. The
 * constructor fills the typed list with each row as-is when it already is a T, and otherwise with
 * what wrap returns for it. Each insert, remove, replace or clear goes first to the typed list and
 * then to the same index of the underlying collection. Also declares an exception tagged with the
 * subsystem label "IBPM".
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.IBPM.Model
{
    /// <summary>
    /// 模型分录集合：与实体的分录集合同步
    /// </summary>
    public class ModelCollection<T> : Collection<T> where T : DynamicObject
    {
        private readonly DynamicObjectCollection _items;

        public ModelCollection(DynamicObjectCollection items, Func<DynamicObject, T> wrap)
            : base(items.Select(m => m as T ?? wrap(m)).ToList())
        {
            _items = items;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            _items.Insert(index, item);
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            _items.RemoveAt(index);
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            _items[index] = item;
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            _items.Clear();
        }
    }

    /// <summary>
    /// 智能业务异常
    /// </summary>
    public class IBPMException : KDException
    {
        public IBPMException(string message) : base("IBPM", message)
        {
        }
    }
}
