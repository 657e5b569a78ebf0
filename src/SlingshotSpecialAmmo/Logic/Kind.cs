namespace SlingshotSpecialAmmo.Logic
{
    /// <summary>The kinds of special pebble; the order gives each its item id (see Kinds.DefaultItemId).</summary>
    public enum Kind { Explosive, Electric, Fire, Light, Sticky, Gold, Poison }
}
