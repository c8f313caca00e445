namespace solvetra.projects
{
    /**
     * Description: Interface for each project to add
     */
    public interface IProject
    {
        /**
         * Description: Start running project
         */
        void Start();
    }
}
