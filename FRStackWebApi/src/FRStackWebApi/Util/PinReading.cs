namespace Util
{
    /// <summary>
    /// What PinManager reads back: the pin numbers, their levels as "0"/"1" text, and the levels
    /// as one number (the first pin is the highest bit).
    /// </summary>
    public class PinReading
    {
        public string pin { get; set; }
        public string val { get; set; }
        public int ival { get; set; }
    }
}
