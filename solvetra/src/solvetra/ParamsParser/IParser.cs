using System;

namespace solvetra.ParamsParser
{
    /**
     * Description: Interface for parameters parser class
     */
    public interface IParser
    {
        /**
         * Description: Parse parameters
         */
        void parse(String[] args);

        /// <summary>
        /// Both properties are settable, so they can be filled by parse() or assigned directly.
        /// </summary>
        String epuapLogin { get; set; }
        String epuapPass { get; set; }
    }
}
