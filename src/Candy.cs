/*
 * Six internal enum values, numbered 0 (Red) to 5 (Pink) in order.
 */
namespace SCPItems {
    internal enum Candy {
        Red,
        Green,
        Yellow,
        Blue,
        Rainbow,
        Pink,
    }
}
