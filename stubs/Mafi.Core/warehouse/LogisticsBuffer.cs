// Stand-in for the host game's logistics buffer (Mafi.Core.Buildings.Storages.LogisticsBuffer): a one-product buffer that vehicles fill up to its import level and empty down to its export level.
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Serialization;

namespace Mafi.Core.Buildings.Storages
{
    /// <summary>
    /// Every change of the quantity is reported to OnQuantityChanged. Vehicles bring the product
    /// while the fill is below ImportUntilPercent and take it while the fill is above
    /// ExportFromPercent; the two levels move in slider steps of 10 % and never cross.
    /// </summary>
    public partial class LogisticsBuffer : IProductBuffer
    {
        public static readonly Percent SingleStep = Percent.FromPercentVal(10);

        public LogisticsBuffer(Quantity capacity, ProductProto product) : this(capacity, product, false) { }

        public LogisticsBuffer(Quantity capacity, ProductProto product, bool isInputOnly)
        {
            Capacity = capacity;
            Product = product;
            IsInputOnly = isInputOnly;
            ExportFromPercent = Percent.Hundred;
        }

        public ProductProto Product { get; private set; }
        public Quantity Capacity { get; private set; }
        public Quantity Quantity { get; private set; }
        /// <summary>Vehicles only bring the product; they never take it.</summary>
        public bool IsInputOnly { get; private set; }
        public Percent ImportUntilPercent { get; private set; }
        public Percent ExportFromPercent { get; private set; }

        protected virtual void OnQuantityChanged(Quantity diff) { }

        private void Change(Quantity diff)
        {
            if (diff.IsZero) return;
            Quantity += diff;
            OnQuantityChanged(diff);
        }

        /// <summary>Returns what did not fit.</summary>
        public Quantity StoreAsMuchAs(Quantity quantity) => quantity - StoreAsMuchAsReturnStored(quantity);

        /// <summary>Returns what was stored.</summary>
        public Quantity StoreAsMuchAsReturnStored(Quantity quantity)
        {
            Quantity stored = quantity.Min(Capacity - Quantity).Max(Quantity.Zero);
            Change(stored);
            return stored;
        }

        public void StoreAllIgnoreCapacity(Quantity quantity) => Change(quantity.Max(Quantity.Zero));

        /// <summary>Returns what was removed.</summary>
        public Quantity RemoveAsMuchAs(Quantity quantity)
        {
            Quantity removed = quantity.Min(Quantity).Max(Quantity.Zero);
            Change(-removed);
            return removed;
        }

        public void Clear() => Change(-Quantity);

        public void ForceNewCapacityTo(Quantity capacity) => Capacity = capacity.Max(Quantity.Zero);

        public void SetImportStep(int step)
        {
            ImportUntilPercent = SingleStep * step;
            if (ExportFromPercent < ImportUntilPercent) ExportFromPercent = ImportUntilPercent;
        }

        public void SetExportStep(int step)
        {
            ExportFromPercent = SingleStep * step;
            if (ImportUntilPercent > ExportFromPercent) ImportUntilPercent = ExportFromPercent;
        }

        /// <summary>Asks for what is missing up to the import level, less what is on its way.</summary>
        public BufferStrategy GetInputPriority(int priority, Quantity pendingQuantity)
        {
            Quantity wanted = Capacity.ScaledBy(ImportUntilPercent) - Quantity - pendingQuantity;
            return wanted.IsPositive ? new BufferStrategy(priority, wanted) : BufferStrategy.Ignore;
        }

        /// <summary>Offers what is above the export level, less what is already being taken.</summary>
        public BufferStrategy GetOutputPriority(int priority, OutputPriorityRequest request)
        {
            if (IsInputOnly) return BufferStrategy.Ignore;
            Quantity offered = Quantity - Capacity.ScaledBy(ExportFromPercent) - request.PendingQuantity;
            return offered.IsPositive ? new BufferStrategy(priority, offered) : BufferStrategy.Ignore;
        }

        /// <summary>Writes the product id, capacity, quantity, input-only flag and the two levels.</summary>
        protected virtual void SerializeData(BlobWriter writer)
        {
            writer.WriteString(Product.Id.Value);
            writer.WriteInt(Capacity.Value);
            writer.WriteInt(Quantity.Value);
            writer.WriteInt(IsInputOnly ? 1 : 0);
            writer.WriteInt(ImportUntilPercent.RawValue);
            writer.WriteInt(ExportFromPercent.RawValue);
        }

        /// <summary>The product is found in the ProtosDb the save is read against.</summary>
        protected virtual void DeserializeData(BlobReader reader)
        {
            Product = reader.ProtosDb.GetOrThrow<ProductProto>(new Proto.ID(reader.ReadString()));
            Capacity = new Quantity(reader.ReadInt());
            Quantity = new Quantity(reader.ReadInt());
            IsInputOnly = reader.ReadInt() != 0;
            ImportUntilPercent = Percent.FromRaw(reader.ReadInt());
            ExportFromPercent = Percent.FromRaw(reader.ReadInt());
        }
    }
}

namespace Mafi.Serialization
{
    public partial class BlobReader
    {
        /// <summary>The protos the save is read against (set by whoever loads it).</summary>
        public Mafi.Core.Prototypes.ProtosDb ProtosDb { get; set; }
    }
}

namespace Mafi.Core.Entities.Static
{
    public partial interface IEntityWithSimpleLogisticsControl
    {
        bool IsLogisticsOutputDisabled { get; }
    }
}
