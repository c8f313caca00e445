namespace solvetra.ParamsParser
{
    /**
     * Description: The same layout as EZusParser: args[4] the file to sign
     */
    public class FileSignParser : EZusParser
    {
    }
}
