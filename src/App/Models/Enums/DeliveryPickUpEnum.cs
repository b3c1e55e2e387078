/*
 * Lists three pickup stages, with explicit values 0 to 2 in cooking order.
 */
namespace Plugin.AutoClosing.App.Models.Enums
{
    public enum DeliveryPickUpEnum
    {
        New = 0,
        CookingStarted = 1,
        CookingCompleted = 2,
    }
}
