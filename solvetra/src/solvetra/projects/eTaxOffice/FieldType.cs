/*
 * Names of form field kinds: text, radio, date, list box, textarea, select and others.
 */
namespace solvetra.projects.eTaxOffice
{
    public enum FieldType
    {
        Text,
        Radio,
        Date,
        ListBox,
        Pit11EDeclarationYearButton,
        TextArea,
        FieldsetCheckBox,
        Input,
        Select,
        PkdInput,
        InputBySelector
        
    }
}
