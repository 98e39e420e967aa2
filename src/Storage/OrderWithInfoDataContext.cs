/*
 * Gives LINQ to SQL access to the plugin's tables of bonus items, report items, batch items and
 * batch operations, with the column mapping read from attributes on those entity classes.
 */
namespace Resto.Front.Api.SberbankPlugin.Storage
{
    using System.Data;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;

    public partial class OrderWithInfoDataContext : DataContext
    {
        /// <summary>
        /// One attribute-based mapping shared by every context built with the first two
        /// constructors; the other two take a mapping from the caller.
        /// </summary>
        private static MappingSource mappingSource = new AttributeMappingSource();

        #region Extensibility Method Definitions

        /// <summary>
        /// Runs at the end of every constructor; if no other part of the class gives it a body, the
        /// call does nothing.
        /// </summary>
        partial void OnCreated();

        #endregion

        public OrderWithInfoDataContext(string connection) :
                base(connection, mappingSource)
        {
            OnCreated();
        }

        public OrderWithInfoDataContext(IDbConnection connection) :
                base(connection, mappingSource)
        {
            OnCreated();
        }

        public OrderWithInfoDataContext(string connection, MappingSource mappingSource) :
                base(connection, mappingSource)
        {
            OnCreated();
        }

        public OrderWithInfoDataContext(IDbConnection connection, MappingSource mappingSource) :
                base(connection, mappingSource)
        {
            OnCreated();
        }

        /// <summary>
        /// Each table property returns the context's table for that entity; queries run when
        /// enumerated, and inserts are saved only by SubmitChanges.
        /// </summary>
        public System.Data.Linq.Table<BonusItem> BonusItem
        {
            get
            {
                return this.GetTable<BonusItem>();
            }
        }

        public System.Data.Linq.Table<ReportItem> ReportItem
        {
            get
            {
                return this.GetTable<ReportItem>();
            }
        }

        public System.Data.Linq.Table<BatchItem> BatchItem
        {
            get
            {
                return this.GetTable<BatchItem>();
            }
        }

        public System.Data.Linq.Table<BatchOperation> BatchOperation
        {
            get
            {
                return this.GetTable<BatchOperation>();
            }
        }
    }
}
