/*
 * Maps one per-order bonus record to a LINQ to SQL row keyed by OrderId, holding a card, a string
 * transaction id, a hash, bonus and card sums, a receipt and a processed flag. StorageManager
 * inserts it unprocessed, with an empty transaction id and zero sums, then updates the sums and
 * receipt, and finally marks it processed along with a transaction id. Each setter writes only on
 * change, wrapped by PropertyChanging and PropertyChanged so a DataContext can track edits.
 */
using System;
using System.ComponentModel;
using System.Data.Linq.Mapping;

namespace Resto.Front.Api.SberbankPlugin.Storage
{
    [Table(Name = "")]
    public class BonusItem : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// The primary key allows one row per order, so a second insert for the same OrderId fails
        /// when submitted.
        /// </summary>
        private Guid _OrderId;

        private string _Card;

        /// <summary>
        /// A string here, unlike the Guid key on BatchOperation; AddBonusItem stores an empty
        /// string and SetProcessed later replaces it.
        /// </summary>
        private string _TransactionId;

        private string _Hash;

        private decimal _SumBonus;

        /// <summary>
        /// Once true, StorageManager's SetProcessed, ChangeSumBonus and ChangeSumCard return
        /// without touching the row; ChangeReceipt still updates it.
        /// </summary>
        private bool _IsProcessed;

        private string _Receipt;

        private decimal _SumCard;

        public BonusItem()
        {
        }

        [Column(Storage = "_OrderId", IsPrimaryKey = true)]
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

        [Column(Storage = "_TransactionId", CanBeNull = false)]
        public string TransactionId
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
        /// Property and column names differ: Hash lives in column Name, and likewise SumBonus in
        /// Sum and Receipt in Surname, so raw SQL against the table must use the column names.
        /// </summary>
        [Column(Name = "Name", Storage = "_Hash")]
        public string Hash
        {
            get => _Hash;
            set
            {
                if (_Hash != value)
                {
                    SendPropertyChanging();
                    _Hash = value;
                    SendPropertyChanged("Hash");
                }
            }
        }

        [Column(Name = "Sum", Storage = "_SumBonus")]
        public decimal SumBonus
        {
            get => _SumBonus;
            set
            {
                if (_SumBonus != value)
                {
                    SendPropertyChanging();
                    _SumBonus = value;
                    SendPropertyChanged("SumBonus");
                }
            }
        }

        [Column(Storage = "_IsProcessed")]
        public bool IsProcessed
        {
            get => _IsProcessed;
            set
            {
                if (_IsProcessed != value)
                {
                    SendPropertyChanging();
                    _IsProcessed = value;
                    SendPropertyChanged("IsProcessed");
                }
            }
        }

        /// <summary>
        /// Mapped as not nullable, unlike Hash, so Receipt needs a value before the row is
        /// submitted.
        /// </summary>
        [Column(Name = "Surname", Storage = "_Receipt", CanBeNull = false)]
        public string Receipt
        {
            get => _Receipt;
            set
            {
                if (_Receipt != value)
                {
                    SendPropertyChanging();
                    _Receipt = value;
                    SendPropertyChanged("Receipt");
                }
            }
        }

        [Column(Storage = "_SumCard")]
        public decimal SumCard
        {
            get => _SumCard;
            set
            {
                if (_SumCard != value)
                {
                    SendPropertyChanging();
                    _SumCard = value;
                    SendPropertyChanged("SumCard");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises nothing when no handler is subscribed; the shared args carry an empty property
        /// name.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        /// <summary>
        /// Called after the field is written, with the property name rather than the column name.
        /// </summary>
        protected virtual void SendPropertyChanged(string propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Although declared last, this static initializer runs before any instance exists, so its
        /// position in the class does not matter.
        /// </summary>
        private static readonly PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);
    }
}
