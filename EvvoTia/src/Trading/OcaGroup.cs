namespace EvvoTia
{
    /// <summary>
    /// A one-cancels-all group: the orders that carry the same OcaGroup cancel each other when
    /// one fills. Managers keep one instance per name.
    /// </summary>
    public class OcaGroup
    {
        public OcaGroup(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
