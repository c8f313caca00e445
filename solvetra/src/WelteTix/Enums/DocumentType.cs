/*
 * Document kinds coded 1000 to 1005, with None as zero.
 */
namespace WelteTix.Enums
{
    public enum DocumentType
    {
        None = 0,
        Deklaracja = 1000,
        Informacja = 1001,
        Zeznanie = 1002,
        Zgloszenie = 1003,
        Zawiadomienie = 1004,
        Oswiadczenie = 1005
    }
}
