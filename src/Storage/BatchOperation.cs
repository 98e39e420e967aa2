/*
 * Maps one batch transaction to a LINQ to SQL row keyed by a caller-supplied TransactionId Guid,
 * holding the original transaction id, sum, card, name, surname, return flag and order id, plus
 * the BatchItem rows that share its TransactionId. Each setter writes only when the value differs,
 * raising PropertyChanging before and PropertyChanged after. The EntitySet is built with attach
 * and detach callbacks that set each item's BatchOperation, so adding an item to the set, or
 * removing it, also updates that item's own reference and foreign key.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Resto.Front.Api.SberbankPlugin.Storage
{
    [Table(Name = "")]
    public class BatchOperation : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by all instances; the empty property name means PropertyChanging listeners are
        /// not told which property is changing.
        /// </summary>
        private static readonly PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);

        /// <summary>
        /// The primary key is not generated by the database, so it must be set to a distinct value
        /// before insert; attached items copy it into their own TransactionId.
        /// </summary>
        private Guid _TransactionId;

        private string _OriginTranId;

        private decimal _Sum;

        private string _Card;

        private string _Name;

        private string _Surname;

        private bool _IsReturn;

        private Guid _OrderId;

        /// <summary>
        /// Holds the child rows; created once in the constructor and never replaced, so its
        /// callbacks stay wired for the life of the object.
        /// </summary>
        private EntitySet<BatchItem> _BatchItem;

        public BatchOperation()
        {
            // Every item that enters or leaves this set passes through attach_BatchItem or
            // detach_BatchItem, which keeps the item's side of the link in step.
            _BatchItem = new EntitySet<BatchItem>(attach_BatchItem, detach_BatchItem);
        }

        [Column(Storage = "_TransactionId", IsPrimaryKey = true)]
        public Guid TransactionId
        {
            get => _TransactionId;
            set
            {
                if (_TransactionId != value)
                {
                    SendPropertyChanging();
                    _TransactionId = value;
                    SendPropertyChanged("TransactionId");
                }
            }
        }

        /// <summary>
        /// The string columns marked CanBeNull = false start as null in a new instance, so each
        /// needs a value before the row is submitted.
        /// </summary>
        [Column(Storage = "_OriginTranId", CanBeNull = false)]
        public string OriginTranId
        {
            get => _OriginTranId;
            set
            {
                if (_OriginTranId != value)
                {
                    SendPropertyChanging();
                    _OriginTranId = value;
                    SendPropertyChanged("OriginTranId");
                }
            }
        }

        /// <summary>
        /// Stored as decimal, unlike BatchItem.ConvertedCost, which is a long.
        /// </summary>
        [Column(Storage = "_Sum")]
        public decimal Sum
        {
            get => _Sum;
            set
            {
                if (_Sum != value)
                {
                    SendPropertyChanging();
                    _Sum = value;
                    SendPropertyChanged("Sum");
                }
            }
        }

        [Column(Storage = "_Card", CanBeNull = false)]
        public string Card
        {
            get => _Card;
            set
            {
                if (_Card != value)
                {
                    SendPropertyChanging();
                    _Card = value;
                    SendPropertyChanged("Card");
                }
            }
        }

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

        [Column(Storage = "_Surname", CanBeNull = false)]
        public string Surname
        {
            get => _Surname;
            set
            {
                if (_Surname != value)
                {
                    SendPropertyChanging();
                    _Surname = value;
                    SendPropertyChanged("Surname");
                }
            }
        }

        /// <summary>
        /// A plain flag with no effect inside this class; it is only stored and reported through
        /// change notifications.
        /// </summary>
        [Column(Storage = "_IsReturn")]
        public bool IsReturn
        {
            get => _IsReturn;
            set
            {
                if (_IsReturn != value)
                {
                    SendPropertyChanging();
                    _IsReturn = value;
                    SendPropertyChanged("IsReturn");
                }
            }
        }

        [Column(Storage = "_OrderId")]
        public Guid OrderId
        {
            get => _OrderId;
            set
            {
                if (_OrderId != value)
                {
                    SendPropertyChanging();
                    _OrderId = value;
                    SendPropertyChanged("OrderId");
                }
            }
        }

        /// <summary>
        /// Links rows by TransactionId on both sides; the foreign-key end is declared on BatchItem,
        /// so this side only exposes the children.
        /// </summary>
        [Association(Name = "BatchOperation_BatchItem", Storage = "_BatchItem", ThisKey = "TransactionId", OtherKey = "TransactionId")]
        public EntitySet<BatchItem> BatchItem
        {
            get => _BatchItem;
            // Assigning copies the given items into the existing set instead of swapping the
            // field, which keeps the attach and detach callbacks in place.
            set => _BatchItem.Assign(value);
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises nothing when no handler is subscribed; virtual so a subclass can hook
        /// notifications.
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

        /// <summary>
        /// Runs when an item enters this set; assigning the item's BatchOperation copies this row's
        /// TransactionId into the item's key.
        /// </summary>
        private void attach_BatchItem(BatchItem entity)
        {
            SendPropertyChanging();
            entity.BatchOperation = this;
        }

        /// <summary>
        /// Runs when an item leaves this set; clearing its BatchOperation resets the item's
        /// TransactionId to default(Guid).
        /// </summary>
        private void detach_BatchItem(BatchItem entity)
        {
            SendPropertyChanging();
            entity.BatchOperation = null;
        }
    }
}
