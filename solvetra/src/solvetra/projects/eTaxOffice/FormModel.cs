/*
 * Describes a form-filling job for XML serialization: a Form root with title, URL, organization
 * context and ordered steps, each step holding its next-button data and its fields. AssignFieldIDs
 * numbers the fields consecutively across all steps for progress reporting. Because the
 * constructors create the lists, an absent Fields or FieldsetCheckBoxes element leaves an empty
 * list rather than null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace solvetra.projects.eTaxOffice
{
    [XmlRoot("Form")]
    public class FormModel
    {
        [XmlElement("Title")]
        public string? Title { get; set; }

        [XmlElement("FormUrl")]
        public string? FormUrl { get; set; }

        [XmlElement("IsOrganizationContext")]
        public bool IsOrganizationContext { get; set; }

        [XmlElement("OrganizationNip")]
        public string? OrganizationNip { get; set; }

        [XmlArray("FormSteps")]
        [XmlArrayItem("Step")]
        public List<FormStep> FormSteps { get; set; } = new List<FormStep>();

        /// <summary>
        /// Fields are numbered from 1 in list order of steps, then of fields. Steps with 2 and 3
        /// fields get IDs 1–2 and 3–5. Numbering ignores StepNumber, and calling the method again
        /// starts again from 1.
        /// </summary>
        public void AssignFieldIDs()
        {
            int currentID = 1;

            foreach (var step in FormSteps)
            {
                foreach (var field in step.Fields)
                {
                    field.ID = currentID++;
                }
            }
        }
    }

    /// <summary>
    /// The XML element named Attribute maps to ButtonAttribute. When it is null, FormAutofiller
    /// uses "data-testid" to locate NextButton.
    /// </summary>
    public class FormStep
    {
        [XmlElement("NextButton")]
        public string NextButton { get; set; }

        [XmlElement("Attribute", IsNullable = true)]
        public string? ButtonAttribute { get; set; }

        [XmlElement("SleepTime")]
        public int SleepTime { get; set; }

        [XmlElement("IsDirectlyClick", IsNullable = true)]
        public bool? IsDirectlyClick { get; set; } = false;

        [XmlElement("ClickOnSelector", IsNullable = true)]
        public string? ClickOnSelector { get; set; } = "";

        [XmlElement("ClickByText", IsNullable = true)]
        public string? ClickByText { get; set; } = "";

        [XmlElement("WaitForElement", IsNullable = true)]
        public string? WaitForElement { get; set; } = "";

        [XmlElement("IfElementExist", IsNullable = true)]
        public string? IfElementExist { get; set; } = "";

        [XmlElement("IfElementExistNextStep")]
        public int IfElementExistNextStep { get; set; }

        /// <summary>
        /// This is the ordering key for processing. Step 1 also runs the first-step setup, and the
        /// step whose number equals the number of steps never clicks its next button.
        /// </summary>
        [XmlElement("StepNumber")]
        public int StepNumber { get; set; }

        [XmlElement("IsLastStep", IsNullable = true)]
        public bool? IsLastStep { get; set; } = false;

        [XmlElement("IsEForm", IsNullable = true)]
        public bool? IsEForm { get; set; } = false;

        [XmlElement("MessageOnTop", IsNullable = true)]
        public string? MessageOnTop { get; set; }

        [XmlArray("Fields")]
        [XmlArrayItem("Field")]
        public List<FormField> Fields { get; set; }

        public FormStep()
        {
            Fields = new List<FormField>();
        }
    }

    /// <summary>
    /// ID is not read from XML. It only gets a value from AssignFieldIDs.
    /// </summary>
    public class FormField
    {
        [XmlIgnore]
        public int ID { get; set; }

        [XmlElement("FieldName")]
        public string FieldName { get; set; }

        [XmlElement("Attribute")]
        public string Attribute { get; set; }

        [XmlElement("Type")]
        public FieldType Type { get; set; }

        [XmlElement("Value")]
        public string? Value { get; set; }

        [XmlArray("FieldsetCheckBoxes", IsNullable = true)]
        [XmlArrayItem("Label")]
        public List<string>? FieldsetCheckBoxes { get; set; }

        /// <summary>
        /// 0 means a field that never appears is skipped without adding failure flags.
        /// </summary>
        [XmlElement("InsertAttempts")]
        public int InsertAttempts { get; set; }

        [XmlElement("Tooltip", IsNullable = true)]
        public string? Tooltip { get; set; }

        [XmlElement("DelayAfterChange")]
        public int DelayAfterChange { get; set; } = 0;

        [XmlElement("WaitForSelectorReload")]
        public String? WaitForSelectorReload { get; set; }

        /// <summary>
        /// This is a public field rather than a property, and XmlSerializer still maps it.
        /// </summary>
        [XmlElement("MessageAfterInsertError", IsNullable = true)]
        public String? MessageAfterInsertError;

        [XmlElement("PressEnter")]
        public bool PressEnter { get; set; } = false;

        [XmlElement("TriggerEvent")]
        public string TriggerEvent { get; set; } = "";

        /// <summary>
        /// When this element is absent from the XML, the value defaults to true.
        /// </summary>
        [XmlElement("UpperCaseValue")]
        public bool UpperCaseValue { get; set; } = true;

        public FormField()
        {
            FieldsetCheckBoxes = new List<string>();
        }
    }
}
