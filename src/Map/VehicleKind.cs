namespace ValheimMMO.Map
{
    /// <summary>
    /// Vehicles with access rules; None is not a vehicle.
    /// </summary>
    public enum VehicleKind
    {
        None, Ship, Cart
    }
}
