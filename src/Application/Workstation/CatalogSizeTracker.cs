namespace InvoiceAI.Application.Workstation
{
    // Holds the most recently recorded size of the product catalogue, so a
    // diagnostic snapshot can report it. `null` means no size has been
    // recorded yet.
    public sealed class CatalogSizeTracker
    {
        public static readonly CatalogSizeTracker Shared = new CatalogSizeTracker();

        /// <summary>
        /// volatile lets a size recorded on one thread be seen by readers on other threads without
        /// a lock.
        /// </summary>
        private volatile CatalogSize _latest;

        public CatalogSize Latest
        {
            get { return _latest; }
        }

        public void Record(CatalogSize size)
        {
            // The last write wins; earlier sizes are not kept.
            _latest = size;
        }
    }
}
