namespace Plugin.AutoClosing.App.Models.Config
{
    /// <summary>
    /// One V2OrderSources line: the rules for the orders whose origin name is Name.
    /// </summary>
    public class OrderSource
    {
        public string Name { get; set; }
        public CloseCommonOrders CloseCommonOrders { get; set; }
        public CloseCommonOrders CloseDeliveryPickUpOrders { get; set; }
        public CloseCommonOrders CloseDeliveryByCourierOrders { get; set; }
    }

    /// <summary>
    /// The rule for one kind of order: whether it applies, whether ClosureOrderState is a balancer
    /// state number, and the state from which an order is marked.
    /// </summary>
    public class CloseCommonOrders
    {
        public bool IsActive { get; set; }
        public bool IsUseBalancerStatuses { get; set; }
        public string ClosureOrderState { get; set; }
    }
}
