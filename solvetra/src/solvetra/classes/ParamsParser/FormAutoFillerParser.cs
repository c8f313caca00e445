/*
 * After the common arguments, a non-empty args[4] is an XML file path deserialized into FormModel,
 * which then gets field IDs and sets ChangeContext; otherwise Model stays an empty FormModel.
 */
using solvetra.ParamsParser;
using solvetra.projects.eTaxOffice;

namespace solvetra.classes.ParamsParser
{
    public class FormAutoFillerParser : AbstractParser
    {
        public FormModel Model { get; private set; } = new FormModel();
        public bool ChangeContext { get; set; }
        protected int argumentsExpectedCount { get; private set; } = 5;

        public override void parse(string[] args)
        {
            if (parseCommonArguments(args, argumentsExpectedCount) && args[4] != "")
            {
                Model = new XmlToModelConverter().ConvertXmlToModel<FormModel>(args[4]);
                Model.AssignFieldIDs();
                ChangeContext = Model.IsOrganizationContext;
            }
        }
    }
}
