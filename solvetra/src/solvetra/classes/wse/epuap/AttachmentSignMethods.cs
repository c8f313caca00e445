/*
 * Signing-method string constants, each value identical to its constant's name.
 */
namespace solvetra.classes.wse.epuap
{
    public static class AttachmentSignMethods
    {
        public const string BezPodpisu = "BezPodpisu";
        public const string Kwalifikowany = "Kwalifikowany";
        public const string ProfilZaufany = "ProfilZaufany";
    }
}
