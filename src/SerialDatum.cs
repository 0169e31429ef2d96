/*
 * One parsed device reply: a property code and its data value.
 */
namespace DetectorControl
{
    public class SerialDatum
    {
        public string Property { get; set; }
        public object Data     { get; set; }

        public SerialDatum() { }
    }
}
