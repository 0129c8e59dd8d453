/*
 * Immutable payload classes that carry values to the page. Each generic class takes its values
 * once through the constructor and exposes them as get-only properties named Item1 to Item4.
 * PayloadCenter holds three coordinates, and PayloadInspectedObject holds eleven named fields.
 * Because each field has its own type parameter, callers can fill fields with any type, including
 * anonymous objects, without a dedicated class. The non-generic PayloadEvent declares no members.
 */
namespace RenteVo.Generator
{
    /// <summary>Small page payloads: positional values (Item1...) of an event sent to the page.</summary>
    public sealed class PayloadEvent
    {
    }

    /// <summary>
    /// The two-, three- and four-value forms differ only in arity; the constructor arguments map in
    /// order to Item1, Item2 and so on.
    /// </summary>
    public sealed class PayloadEvent<T1, T2>
    {
        public PayloadEvent(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }
        public T1 Item1 { get; }
        public T2 Item2 { get; }
    }

    public sealed class PayloadEvent<T1, T2, T3>
    {
        public PayloadEvent(T1 item1, T2 item2, T3 item3) { Item1 = item1; Item2 = item2; Item3 = item3; }
        public T1 Item1 { get; }
        public T2 Item2 { get; }
        public T3 Item3 { get; }
    }

    public sealed class PayloadEvent<T1, T2, T3, T4>
    {
        public PayloadEvent(T1 item1, T2 item2, T3 item3, T4 item4) { Item1 = item1; Item2 = item2; Item3 = item3; Item4 = item4; }
        public T1 Item1 { get; }
        public T2 Item2 { get; }
        public T3 Item3 { get; }
        public T4 Item4 { get; }
    }

    /// <summary>A point or axis (x, y, z).</summary>
    public sealed class PayloadCenter
    {
        public PayloadCenter(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>The inspected object: selection count, id, types, name, unique id, interfaces, placement, parameters, properties, hosted parameters.</summary>
    public sealed class PayloadInspectedObject<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>
    {
        /// <summary>
        /// Constructor arguments follow the same order as the properties below, starting with
        /// SelectedCount and ending with HostedParams.
        /// </summary>
        public PayloadInspectedObject(T1 selectedCount, T2 id, T3 objectType, T4 objectTypeS, T5 name, T6 uniqueId, T7 interfaces, T8 placement,
            T9 parameters, T10 properties, T11 hostedParams)
        {
            SelectedCount = selectedCount; Id = id; ObjectType = objectType; ObjectTypeS = objectTypeS; Name = name; UniqueId = uniqueId;
            Interfaces = interfaces; Placement = placement; Parameters = parameters; Properties = properties; HostedParams = hostedParams;
        }
        public T1 SelectedCount { get; }
        public T2 Id { get; }
        public T3 ObjectType { get; }
        public T4 ObjectTypeS { get; }
        public T5 Name { get; }
        public T6 UniqueId { get; }
        public T7 Interfaces { get; }
        public T8 Placement { get; }
        public T9 Parameters { get; }
        public T10 Properties { get; }
        public T11 HostedParams { get; }
    }
}
