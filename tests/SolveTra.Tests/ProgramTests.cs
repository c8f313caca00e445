/*
 * Passes command-line arrays to Program.CreateProject and checks, through reflection, the parser
 * and model each project type ends up holding. The first argument names the command, and the
 * second is the result file, which becomes LogWriter.ResultFilePath. Text values are often passed
 * as UTF-8 Base64 through B64 and must come back decoded. Parallel runs are disabled for the whole
 * assembly because the tests share LogWriter's static state, the log file and the PATH variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using solvetra;
using solvetra.BrowserDetect.BrowsersDownload;
using solvetra.classes.ParamsParser;
using solvetra.ParamsParser;
using solvetra.projects;
using solvetra.projects.eDelivery;
using solvetra.projects.eTaxOffice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolveTra.Tests
{
    // Each command through Program's own step from arguments to project (the portals are not reachable here)
    public class ProgramTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Only the latest project is held, so tests that create two dispose the first themselves
        /// before calling Create again.
        /// </summary>
        private Form _project;

        public void Dispose()
        {
            _project?.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Encodes the text as UTF-8, then Base64; for example "abc" becomes "YWJj".
        /// </summary>
        internal static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Reads a field or property by name, public or not, walking from the runtime type up
        /// through its base types. DeclaredOnly is needed because private members of a base class
        /// are not found through the derived type. At each level a field wins over a property. If
        /// no level has the name, MissingMemberException is thrown, and a wrong T fails the cast.
        /// </summary>
        internal static T Member<T>(object target, string name)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var field = type.GetField(name, flags);
                if (field != null) return (T)field.GetValue(target);
                var property = type.GetProperty(name, flags);
                if (property != null) return (T)property.GetValue(target);
            }
            throw new MissingMemberException(name);
        }

        private IProject Create(params string[] args)
        {
            var project = Program.CreateProject(args);
            // Projects that are not forms leave _project null, which Dispose allows for.
            _project = project as Form;
            return project;
        }

        private string ResultFile => Path.Combine(_folder, "result.txt");

        [Fact]
        public void EDeliveryGetsTheMessageAndTheAttachmentsFolder()
        {
            var attachments = Directory.CreateDirectory(Path.Combine(_folder, "zalaczniki")).FullName;
            File.WriteAllText(Path.Combine(attachments, "pismo.pdf"), "a");
            File.WriteAllText(Path.Combine(attachments, "opis.txt"), "b");

            // Twelve arguments in this order: command, result file, login, Base64 password, plain
            // address, Base64 address description, two plain values, Base64 topic and message,
            // attachments folder and Base64 symbol.
            var project = Create("eDelivery", ResultFile, "jan", B64("haslo"), "AE:PL-12345-67890-ABCDE-12", B64("Urząd Skarbowy"),
                "sprawa-1", "", B64("Temat pisma"), B64("Treść pisma"), attachments, B64("SYM/1"));

            var model = Member<EDeliveryModel>(Assert.IsType<EDelivery>(project), "eDeliveryModel");
            Assert.Equal("AE:PL-12345-67890-ABCDE-12", model.AddressUri);
            Assert.Equal("Urząd Skarbowy", model.AddressDescription);
            Assert.Equal("Temat pisma", model.Topic);
            Assert.Equal("Treść pisma", model.Message);
            Assert.Equal("SYM/1", model.Symbol);
            // Every file in the folder becomes an attachment, not only the PDF.
            Assert.Equal(new[] { "opis.txt", "pismo.pdf" }, model.Attachments.Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("haslo", Member<EDeliveryParser>(project, "eDeliveryParser").epuapPass);
            Assert.Equal(ResultFile, LogWriter.ResultFilePath);
        }

        [Fact]
        public void EDeliveryValidatesTheUploadedAttachments()
        {
            var attachments = Directory.CreateDirectory(Path.Combine(_folder, "zalaczniki")).FullName;
            File.WriteAllText(Path.Combine(attachments, "pismo.pdf"), "a");
            File.WriteAllText(Path.Combine(attachments, "opis.txt"), "b");
            // ValidateFiles is private, so it is called through reflection. Invoke writes its two
            // by-reference results back into arguments[2] and arguments[3].
            var validate = typeof(EDelivery).GetMethod("ValidateFiles", BindingFlags.Instance | BindingFlags.NonPublic);

            var project = Create("eDelivery", ResultFile, "", "", "AE:PL-1", "", "", "", "", "", attachments, "");
            var uploaded = new List<UploadedFileInfo> { new UploadedFileInfo { FileName = "pismo.pdf", HasWarning = true, WarningContent = "zbyt duży" } };
            var arguments = new object[] { uploaded, Member<EDeliveryModel>(project, "eDeliveryModel").Attachments, null, null };
            // Two folder files are checked against one upload flagged with a warning. The check
            // fails, the first result list holds two entries, and the second holds exactly one
            // warning message.
            Assert.False((bool)validate.Invoke(project, arguments));
            Assert.Equal(2, ((List<string>)arguments[2]).Count);
            Assert.Equal("Plik pismo.pdf ma ostrzeżenie: zbyt duży", Assert.Single((List<string>)arguments[3]));

            _project.Dispose();
            // An empty attachments argument gives an empty list, and with nothing uploaded the
            // check passes.
            project = Create("eDelivery", ResultFile, "", "", "AE:PL-1", "", "", "", "", "", "", "");
            arguments = new object[] { new List<UploadedFileInfo>(), Member<EDeliveryModel>(project, "eDeliveryModel").Attachments, null, null };
            Assert.True((bool)validate.Invoke(project, arguments));
        }

        [Theory]
        [InlineData("eTaxOffice", typeof(ETaxNew), "https://urzadskarbowy.gov.pl/services")]
        [InlineData("ceidg", typeof(Ceidg), "https://www.biznes.gov.pl/pl/formularz")]
        public void FormCommandsReadTheFormDescription(string command, Type projectType, string firstAddress)
        {
            var xml = Path.Combine(_folder, "form.xml");
            File.WriteAllText(xml, @"<Form>
  <Title>Formularz</Title>
  <FormUrl>https://www.biznes.gov.pl/pl/formularz</FormUrl>
  <IsOrganizationContext>true</IsOrganizationContext>
  <OrganizationNip>1234567890</OrganizationNip>
  <FormSteps>
    <Step><StepNumber>1</StepNumber><IsDirectlyClick>true</IsDirectlyClick><Fields>
      <Field><FieldName>a</FieldName><Attribute>id</Attribute><Type>Text</Type><Value>x</Value><UpperCaseValue>false</UpperCaseValue></Field>
      <Field><FieldName>b</FieldName><Attribute>name</Attribute><Type>PkdInput</Type><DelayAfterChange>100</DelayAfterChange></Field>
    </Fields></Step>
    <Step><StepNumber>2</StepNumber><Fields><Field><FieldName>c</FieldName><Attribute>id</Attribute><Type>Select</Type></Field></Fields></Step>
  </FormSteps>
</Form>");

            // Only five arguments: command, result file, two empty values and the XML path.
            var project = Create(command, ResultFile, "", "", xml);

            Assert.IsType(projectType, project);
            var parser = Member<FormAutoFillerParser>(project, "Params");
            // IsOrganizationContext set to true in the XML shows up as ChangeContext on the
            // parser.
            Assert.True(parser.ChangeContext);
            Assert.Equal("1234567890", parser.Model.OrganizationNip);
            // Field IDs run 1, 2, 3 across both steps in document order rather than restarting for
            // each step.
            Assert.Equal(new[] { 1, 2, 3 }, parser.Model.FormSteps.SelectMany(s => s.Fields).Select(f => f.ID));
            Assert.Equal(FieldType.PkdInput, parser.Model.FormSteps[0].Fields[1].Type);
            Assert.False(parser.Model.FormSteps[0].Fields[0].UpperCaseValue);
            Assert.True(parser.Model.FormSteps[0].IsDirectlyClick);
            // For ceidg the first address is the XML's FormUrl; for eTaxOffice it is a fixed
            // address that does not come from the XML.
            Assert.Equal(firstAddress, Member<string>(project, "sourceUrl"));
        }

        [Theory]
        [InlineData("eZus", typeof(EzusWebview))]
        [InlineData("ePlatnik", typeof(EPlatnikWebview))]
        [InlineData("fileSign", typeof(FileSignWebview2))]
        public void FileCommandsGetTheirFile(string command, Type projectType)
        {
            // The file is never created, because building the project only records its path.
            var file = Path.Combine(_folder, "dokument.xml");

            var project = Create(command, ResultFile, "jan", B64("haslo"), file);

            Assert.IsType(projectType, project);
            var parser = Member<EZusParser>(project, "paramsParser");
            Assert.Equal(file, parser.filePath);
            Assert.Equal("jan", parser.epuapLogin);
        }

        [Fact]
        public void GeneralScriptureGetsTheLetter()
        {
            // The last argument "test" turns on the parser's testing flag, and the empty login
            // stays empty.
            var project = Create("generalScripture", ResultFile, "", "", "Urząd Miasta", "/um/skrytka", B64("Tytuł"), B64("Treść"),
                "INNE", B64("Wniosek"), _folder, "test");

            var parser = Member<GeneralScriptureParser>(Assert.IsType<GeneralScripture2>(project), "_paramsParser");
            Assert.Equal("Urząd Miasta", parser.departmentName);
            Assert.Equal("/um/skrytka", parser.departmentUri);
            Assert.Equal("Tytuł", parser.signatureTitle);
            Assert.Equal("Treść", parser.signatureDescription);
            Assert.Equal("INNE", parser.signatureKind);
            Assert.Equal("Wniosek", parser.signatureKindOther);
            Assert.Equal(_folder, parser.attachmentsPath);
            Assert.True(parser.testing);
            Assert.Equal("", parser.epuapLogin);
            Assert.EndsWith("?xFormsAppName=PismoOgolneDoPodmiotuPublicznego&xFormsFormName=Wniosek&xFormsOrigin=EXTERNAL", Member<string>(project, "sourceUrl"));
        }

        [Fact]
        public void InstallWebView2WritesToItsResultFile()
        {
            // This command needs only two arguments: its name and the result file.
            Assert.IsType<WebView2Download>(Create("installWebView2", ResultFile));
            Assert.Equal(ResultFile, LogWriter.ResultFilePath);
        }

        [Fact]
        public void ShortOrMissingArgumentsAreLoggedAndUnknownCommandsRefused()
        {
            // Eight of the twelve expected arguments. The logged count includes the command, and
            // the model stays unfilled.
            var project = Create("eDelivery", ResultFile, "", "", "AE:PL-1", "", "", "");

            Assert.Null(Member<EDeliveryModel>(project, "eDeliveryModel").AddressUri);
            // log.txt collects entries from every test and run, so only Contains is checked.
            var log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "log.txt"));
            Assert.Contains("eDelivery should run with parameters count: 12, parameters received: 8", log);

            _project.Dispose();
            // A folder that does not exist yields no attachments and a logged read error instead
            // of an exception.
            project = Create("eDelivery", ResultFile, "", "", "AE:PL-1", "", "", "", "", "", Path.Combine(_folder, "brak"), "");
            Assert.Empty(Member<EDeliveryModel>(project, "eDeliveryModel").Attachments);
            Assert.Contains("eDelivery attachments folder cannot be read: ", File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "log.txt")));

            // An unknown command gives null, and Main with no arguments returns a non-zero exit
            // code.
            Assert.Null(Program.CreateProject(new[] { "eFaktura" }));
            Assert.NotEqual(0, Program.Main(new string[0]));
        }
    }
}
