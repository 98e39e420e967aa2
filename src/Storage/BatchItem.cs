/*
 * Maps one line of a batch to a LINQ to SQL row: a database-generated key, a cost stored as a
 * long, a name, a position, a quantity and the TransactionId foreign key that ties it to its
 * BatchOperation. Every setter writes only when the value differs, raising PropertyChanging before
 * the write and PropertyChanged after, so a DataContext can track edits. The BatchOperation
 * property and BatchOperation's EntitySet keep both ends of the one-to-many link in step, and
 * TransactionId is copied from the parent whenever a parent is assigned.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Resto.Front.Api.SberbankPlugin.Storage
{
    [Table(Name = "")]
    public class BatchItem : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One shared args object with an empty property name is reused for every PropertyChanging
        /// raise, so listeners learn only that something on the item is about to change.
        /// </summary>
        private static readonly PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);

        private int _id;

        private long _ConvertedCost;

        private string _Name;

        private ulong _Position;

        private float _Quantity;

        private Guid _TransactionId;

        /// <summary>
        /// Holds the parent row, either loaded by the context or assigned in code;
        /// HasLoadedOrAssignedValue decides whether TransactionId may still be set directly.
        /// </summary>
        private EntityRef<BatchOperation> _BatchOperation;

        public BatchItem()
        {
            // Starts with no loaded or assigned parent, so TransactionId stays writable until
            // BatchOperation is set or loaded.
            _BatchOperation = default(EntityRef<BatchOperation>);
        }

        /// <summary>
        /// The key is generated by the database on insert and read back by the context; being
        /// private, it cannot be read or set from outside the class.
        /// </summary>
        [Column(Storage = "_id", IsPrimaryKey = true, IsDbGenerated = true)]
        private int id
        {
            get => _id;
            set
            {
                if (_id != value)
                {
                    SendPropertyChanging();
                    _id = value;
                    SendPropertyChanged("id");
                }
            }
        }

        [Column(Storage = "_ConvertedCost")]
        public long ConvertedCost
        {
            get => _ConvertedCost;
            set
            {
                if (_ConvertedCost != value)
                {
                    SendPropertyChanging();
                    _ConvertedCost = value;
                    SendPropertyChanged("ConvertedCost");
                }
            }
        }

        /// <summary>
        /// The mapping marks this column as not nullable, so Name needs a value before the row is
        /// submitted.
        /// </summary>
        [Column(Storage = "_Name", CanBeNull = false)]
        public string Name
        {
            get => _Name;
            set
            {
                if (_Name != value)
                {
                    SendPropertyChanging();
                    _Name = value;
                    SendPropertyChanged("Name");
                }
            }
        }

        [Column(Storage = "_Position")]
        public ulong Position
        {
            get => _Position;
            set
            {
                if (_Position != value)
                {
                    SendPropertyChanging();
                    _Position = value;
                    SendPropertyChanged("Position");
                }
            }
        }

        [Column(Storage = "_Quantity")]
        public float Quantity
        {
            get => _Quantity;
            set
            {
                if (_Quantity != value)
                {
                    SendPropertyChanging();
                    _Quantity = value;
                    SendPropertyChanged("Quantity");
                }
            }
        }

        [Column(Storage = "_TransactionId")]
        public Guid TransactionId
        {
            get => _TransactionId;
            set
            {
                if (_TransactionId != value)
                {
                    // Once a parent is loaded or assigned, the key follows that parent, so writing
                    // the key directly throws ForeignKeyReferenceAlreadyHasValueException; move an
                    // item by setting BatchOperation instead.
                    if (_BatchOperation.HasLoadedOrAssignedValue)
                    {
                        throw new ForeignKeyReferenceAlreadyHasValueException();
                    }

                    SendPropertyChanging();
                    _TransactionId = value;
                    SendPropertyChanged("TransactionId");
                }
            }
        }

        [Association(Name = "BatchOperation_BatchItem", Storage = "_BatchOperation", ThisKey = "TransactionId", OtherKey = "TransactionId", IsForeignKey = true)]
        public BatchOperation BatchOperation
        {
            get => _BatchOperation.Entity;
            set
            {
                // Also runs when nothing has been loaded or assigned yet, so even a first
                // assignment of null marks the reference as assigned and resets the key.
                if (_BatchOperation.Entity != value || !_BatchOperation.HasLoadedOrAssignedValue)
                {
                    SendPropertyChanging();
                    BatchOperation previousValue = _BatchOperation.Entity;
                    // Clearing the reference before Remove matters: Remove fires the old parent's
                    // detach callback, which sets this property to null again, and with Entity
                    // already null and assigned that nested call changes nothing and returns.
                    if (previousValue != null)
                    {
                        _BatchOperation.Entity = null;
                        previousValue.BatchItem.Remove(this);
                    }

                    _BatchOperation.Entity = value;
                    if (value != null)
                    {
                        // Add fires the parent's attach callback, which assigns this same parent
                        // back; Entity already equals value, so the nested call is a no-op.
                        value.BatchItem.Add(this);
                        // Writes the backing field directly, because the TransactionId setter
                        // would throw now that the reference is assigned.
                        _TransactionId = value.TransactionId;
                    }
                    else
                    {
                        // Detaching resets the key to default(Guid) so it no longer names the old
                        // parent.
                        _TransactionId = default(Guid);
                    }

                    SendPropertyChanged("BatchOperation");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises nothing when no handler is subscribed; virtual so a subclass can add its own
        /// handling.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((PropertyChanging != null))
            {
                PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(string propertyName)
        {
            if ((PropertyChanged != null))
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
