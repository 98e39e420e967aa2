/*
 * Maps one report line to a LINQ to SQL row with a database-generated key, an order number, a sum,
 * a timestamp, a card, and separate credit and refund flags. StorageManager.AddReportItem fills it
 * with the current local time and inserts it, GetAllTransactions reads every row back, and
 * ClearAll deletes them all. Setters follow the same pattern as the other entities: they write
 * only on change, with PropertyChanging before the write and PropertyChanged after it.
 */
using System;
using System.ComponentModel;
using System.Data.Linq.Mapping;

namespace Resto.Front.Api.SberbankPlugin.Storage
{
    [global::System.Data.Linq.Mapping.TableAttribute(Name="")]
    public class ReportItem : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by all instances; the empty property name tells PropertyChanging listeners only
        /// that something on the object is about to change.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);

        private int _id;

        private int _OrderNumber;

        private decimal _Sum;

        private System.DateTime _Time;

        private bool _IsCredit;

        private bool _IsRefund;

        private string _Card;

        public ReportItem()
        {
        }

        /// <summary>
        /// The key is generated by the database on insert and read back by the context; being
        /// private, it gives outside code no handle to a single row.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_id", IsPrimaryKey=true, IsDbGenerated=true)]
        private int id
        {
            get
            {
                return this._id;
            }
            set
            {
                // Skipping equal values means reassigning the same value raises no events and does
                // not mark the entity as changed.
                if ((this._id != value))
                {
                    this.SendPropertyChanging();
                    this._id = value;
                    this.SendPropertyChanged("id");
                }
            }
        }

        /// <summary>
        /// An int order number, not the Guid order id that BonusItem and BatchOperation use.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrderNumber")]
        public int OrderNumber
        {
            get
            {
                return this._OrderNumber;
            }
            set
            {
                if ((this._OrderNumber != value))
                {
                    this.SendPropertyChanging();
                    this._OrderNumber = value;
                    this.SendPropertyChanged("OrderNumber");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Sum")]
        public decimal Sum
        {
            get
            {
                return this._Sum;
            }
            set
            {
                if ((this._Sum != value))
                {
                    this.SendPropertyChanging();
                    this._Sum = value;
                    this.SendPropertyChanged("Sum");
                }
            }
        }

        /// <summary>
        /// AddReportItem sets this from DateTime.Now, so values are local times that depend on the
        /// machine's clock and time zone.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Time")]
        public System.DateTime Time
        {
            get
            {
                return this._Time;
            }
            set
            {
                if ((this._Time != value))
                {
                    this.SendPropertyChanging();
                    this._Time = value;
                    this.SendPropertyChanged("Time");
                }
            }
        }

        /// <summary>
        /// IsCredit and IsRefund are independent flags; nothing in this class stops both from being
        /// true, or both false.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IsCredit")]
        public bool IsCredit
        {
            get
            {
                return this._IsCredit;
            }
            set
            {
                if ((this._IsCredit != value))
                {
                    this.SendPropertyChanging();
                    this._IsCredit = value;
                    this.SendPropertyChanged("IsCredit");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IsRefund")]
        public bool IsRefund
        {
            get
            {
                return this._IsRefund;
            }
            set
            {
                if ((this._IsRefund != value))
                {
                    this.SendPropertyChanging();
                    this._IsRefund = value;
                    this.SendPropertyChanged("IsRefund");
                }
            }
        }

        /// <summary>
        /// Mapped as not nullable; AddReportItem stores the card as given, without the "-"
        /// substitute that AddBonusItem uses for empty cards.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Card", CanBeNull=false)]
        public string Card
        {
            get
            {
                return this._Card;
            }
            set
            {
                if ((this._Card != value))
                {
                    this.SendPropertyChanging();
                    this._Card = value;
                    this.SendPropertyChanged("Card");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises nothing when no handler is subscribed; virtual so a subclass can hook
        /// notifications.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        /// <summary>
        /// Called after the field is written, so handlers already see the new value.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
