namespace BrivoBex
{
    internal sealed class PowerPlan
    {
        public string Id { get; set; }
        public string Name { get; set; }
        // PlanChoice shows the item's text.
        public override string ToString() => Name;
    }
}
