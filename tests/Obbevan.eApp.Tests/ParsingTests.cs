/*
 * Unit tests for the XML parsers behind the REST services: skin and survey definitions, report
 * sets, quick actions, the "·"-separated id/name entities, and the survey-record and PLIData
 * readers. Field and SkinCommon build the element strings that the skin tests join into XML, and
 * each test parses that XML and compares the mapped objects. No server or device is used, and the
 * service objects are built with null because only their parsing methods are called.
 */
using System.Xml.Linq;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services.Rest;

namespace Obbevan.eApp.Tests
{
    public class ParsingTests
    {
        /// <summary>
        /// Builds one field's child elements; the label is always the id plus " label" and Required
        /// is always true.
        /// </summary>
        static string Field(string id, string type, string items = "") =>
            $"<FieldId>{id}</FieldId><FieldType>{type}</FieldType><Items>{items}</Items><Label>{id} label</Label><Required>true</Required>";

        /// <summary>
        /// Builds the elements every skin needs: ID 7, module 3 and the name "Site visit". The
        /// interpolated bool becomes "True" or "False".
        /// </summary>
        static string SkinCommon(bool isSurvey, string skinType) =>
            $"<isSurvey>{isSurvey}</isSurvey><ID>7</ID><ModuleID>3</ModuleID><TimerMessage>false</TimerMessage>" +
            $"<HideSkin>false</HideSkin><Name>Site visit</Name><SkinType>{skinType}</SkinType><MassCloseButtonText></MassCloseButtonText>";

        [Fact]
        public void ParseSkin_MobileAppForm_MapsFieldTypes()
        {
            var xml = XElement.Parse("<Skin>" + SkinCommon(false, "MobileApp") + "<SkinFields>" +
                "<SkinField>" + Field("f1", "Text Box") + "</SkinField>" +
                "<SkinField>" + Field("f2", "Drop Down", "A·B") + "</SkinField>" +
                "<SkinField>" + Field("f3", "Picture") + "</SkinField>" +
                "<SkinField>" + Field("f4", "Many-To-Many") + "</SkinField>" +
                "<SkinField>" + Field("f5", "Sparkline") + "</SkinField>" +
                "</SkinFields></Skin>");

            var skin = SkinHelper.ParseSkin(xml);

            Assert.IsNotType<Survey>(skin);
            Assert.Equal((7, 3, "Site visit", SkinType.Mobapp), (skin.Id, skin.ModuleId, skin.Name, skin.Type));
            // The named types map to their FieldType, and an unknown type such as "Sparkline"
            // becomes FieldType.Unknown rather than throwing.
            Assert.Equal(new[] { FieldType.TextField, FieldType.SingleSelectList, FieldType.Image, FieldType.TeamMembers, FieldType.Unknown },
                skin.Fields.Select(f => f.Type));
            // Items split on "·", so "A·B" gives A and B.
            Assert.Equal(new[] { "A", "B" }, skin.Fields[1].Items);
            Assert.True(skin.Fields[0].Required);
        }

        [Fact]
        public void ParseSkin_Survey_ReadsMappingQuestionsAndRecordItems()
        {
            var xml = XElement.Parse("<Skin>" + SkinCommon(true, "Survey") +
                "<SurveyFields><F>" + Field("ans", "Text Area") + "</F></SurveyFields>" +
                "<Category>cat</Category><Question>q</Question><Order>ord</Order><AdditionalQuestions>aellt;b></AdditionalQuestions>" +
                "<PMELEntryAlert/><PMELExitAlert/><PMELExitCondition>ne</PMELExitCondition><PMELExitField>m1</PMELExitField><PMELExitValue>No</PMELExitValue>" +
                "<PrimaryAnswerField>ans</PrimaryAnswerField><CategoryItems>Safety·Quality</CategoryItems><ConSurveyFieldType>Drop Down</ConSurveyFieldType>" +
                "<ConSurveyItems>North·South</ConSurveyItems><SecondaryLabel/><ShowPMELOnEntry>true</ShowPMELOnEntry><ShowPMELOnExit>Conditional</ShowPMELOnExit>" +
                "<AllowSecondaryRecords>false</AllowSecondaryRecords><CompleteIndicator>Primary</CompleteIndicator><ExistingQuestionsOnly>true</ExistingQuestionsOnly>" +
                "<TransferAllQuestions>false</TransferAllQuestions><TypeToParent>false</TypeToParent><TypeRequired>false</TypeRequired>" +
                "<PrimaryModuleEditLayout><Field>" + Field("m1", "Radio List Box", "Yes·No") + "</Field></PrimaryModuleEditLayout>" +
                "<QuestionData><Q><category>Safety</category><systemid>11</systemid><question>Exits clear?</question><addq>&amp;lt;i&amp;gt;</addq><ans>Yes</ans></Q></QuestionData>" +
                "<RelationshipPrimaryLists><RelationshipItems><ID>m1</ID><string>4·Dock·Yes:1,2</string></RelationshipItems></RelationshipPrimaryLists>" +
                "</Skin>");

            // With isSurvey true, ParseSkin returns a Survey, and the "Survey" skin type maps to
            // BasicSurvey.
            var survey = Assert.IsType<Survey>(SkinHelper.ParseSkin(xml));

            Assert.Equal(SkinType.BasicSurvey, survey.Type);
            Assert.Equal("<b>", survey.Mapping["AdditionalQuestions"]);
            Assert.Equal(("cat", "typex"), (survey.Mapping["Category"], survey.Mapping["Type"]));
            // ShowPMELOnEntry "true" maps to Always, "Conditional" to Conditional, and the exit
            // condition "ne" to NotEqual.
            Assert.Equal((SurveyModuleFieldsShowStatus.Always, SurveyModuleFieldsShowStatus.Conditional, SurveyModuleFieldsShowCondition.NotEqual),
                (survey.ShowModuleFieldsOnEnter, survey.ShowModuleFieldsOnExit, survey.ModuleFieldsShowCondition));
            // ConSurveyItems and CategoryItems split on "·", into the record items and the
            // category names.
            Assert.Equal(new[] { "North", "South" }, survey.RecordItems);
            Assert.Equal(new[] { "Safety", "Quality" }, survey.CategorySiloItems.Select(c => c.Name));
            Assert.Equal(FieldType.RadioList, survey.ModuleFields.Single().Type);
            var question = survey.Questions.Single();
            // The XML text "&amp;lt;i&amp;gt;" reads as "&lt;i&gt;", and the parser decodes it
            // once more into "<i>".
            Assert.Equal((11, "<i>", "Yes"), (question.Id, question.AdditionalQuestions, question.AnswerDefault));
            // "4·Dock·Yes:1,2" gives item 4 with one dependency, where value Yes relates to items
            // 1 and 2.
            Assert.Equal(new[] { 1, 2 }, survey.PrimaryRelationships["m1"].Single().Dependencies.Single().Related);
            Assert.True(survey.ShowPrimaryAnswerFieldValue);
        }

        [Fact]
        public void ParseSkin_MissingRequiredElementOrUnknownSkinType_Throws()
        {
            var noName = XElement.Parse("<Skin>" + SkinCommon(false, "MobileApp").Replace("<Name>Site visit</Name>", "") + "</Skin>");
            var badType = XElement.Parse("<Skin>" + SkinCommon(false, "Spreadsheet") + "</Skin>");

            // A missing required element is named in the exception message, and so is an unknown
            // skin type.
            Assert.Contains("'Name'", Assert.Throws<RestServiceException>(() => SkinHelper.ParseSkin(noName)).Message);
            Assert.Contains("Spreadsheet", Assert.Throws<RestServiceException>(() => SkinHelper.ParseSkin(badType)).Message);
        }

        [Fact]
        public void ParseReportSet_ReadsColumnsRowsAndEscapesText()
        {
            // The report set is parsed from a raw string with a bare "&" in it, which XML would
            // reject, so the parser must escape text before it reads the XML.
            var xml = "<R><sorting><asc>true</asc><column>pvsid</column></sorting><TotalRows>42</TotalRows>" +
                "<Columns><pvsid><Field>pvsid</Field><Hidden>1</Hidden></pvsid>" +
                "<Visit_x0020_Date><Field>d</Field><DataType>DateTime</DataType><Hidden>0</Hidden></Visit_x0020_Date>" +
                "<Score><Field>s</Field><DataType>Number</DataType><Hidden>0</Hidden></Score></Columns>" +
                "<NewDataSet><Table><pvsid>5</pvsid><Visit_x0020_Date>2026-01-02</Visit_x0020_Date><Score>Tom & Jerry's &lt;b&gt;</Score></Table></NewDataSet></R>";

            var set = ReportHelper.ParseReportSet(xml);

            Assert.Equal((true, "pvsid", 42), (set.SortAscending, set.SortColumnId, set.TotalItemCount));
            // The column element name Visit_x0020_Date decodes to "Visit Date". Hidden 1 means not
            // visible, a missing DataType means String, and "Number" maps to Numeric.
            Assert.Equal(new[] { ("pvsid", false, ReportColumnDataType.String), ("Visit Date", true, ReportColumnDataType.DateTime), ("Score", true, ReportColumnDataType.Numeric) },
                set.Columns.Select(c => (c.Id, c.Visible, c.DataType)));
            var row = set.Values.Single();
            Assert.Equal("5", row["pvsid"]);
            Assert.Equal("Tom & Jerry's <b>", row["Score"]);
            // A set with no TotalRows or Columns throws.
            Assert.Throws<RestServiceException>(() => ReportHelper.ParseReportSet("<R><sorting><asc>true</asc><column>a</column></sorting></R>"));
        }

        [Fact]
        public void ParseQuickAction_ReadsScanDefinitionButtonsAndReports()
        {
            var xml = XElement.Parse("<QA><ID>9</ID><QR><QRscan><Title>Scan asset</Title><PrimaryModuleName>Assets</PrimaryModuleName><PrimaryModule>3</PrimaryModule>" +
                "<Skin>7</Skin><QRCodeField>code</QRCodeField><IdentifierField>tag</IdentifierField><IdentifierFieldLabel>Tag</IdentifierFieldLabel>" +
                "<ChildIdentifierFields><child><appid>2</appid><fieldid>asset</fieldid></child></ChildIdentifierFields><PictureField>photo</PictureField>" +
                "<DetailLayout><Fields><Field><Label>Tag</Label><FieldId>tag</FieldId><FieldType>Text Box</FieldType></Field></Fields></DetailLayout>" +
                "<Buttons><Label>Inspect</Label><Skin>8</Skin><AppId>2</AppId></Buttons>" +
                "<Reports><ReportName>History</ReportName><ReportID>4</ReportID><Skin>7</Skin><AppId>2</AppId></Reports>" +
                "<Reports><ReportName>Broken</ReportName><ReportID>x</ReportID><Skin>7</Skin><AppId>2</AppId></Reports></QRscan></QR>" +
                "<Records><NewRecDef><SKINID>8</SKINID><APPID>2</APPID></NewRecDef></Records>" +
                "<Reports><NewRepDef><REPORTNAME>Open</REPORTNAME><REPORTID>4</REPORTID><APPID>2</APPID></NewRepDef></Reports></QA>");

            var action = QuickActionHelper.ParseQuickAction(xml);

            var scan = action.QaScanCodes.Single();
            // CHILDIDENTIFIERFIELD is keyed by the child's appid, so key 2 gives "asset".
            Assert.Equal((9, 3, 7, "code", "asset"), (action.ID, scan.PRIMARYMODULE, scan.SKIN, scan.QRFIELD, scan.CHILDIDENTIFIERFIELD[2]));
            Assert.Equal("tag", scan.DETAILLAYOUT.Single().FIELDID);
            Assert.Equal(("Inspect", 8), (scan.QABUTTONS.Single().LABEL, scan.QABUTTONS.Single().SKINID));
            // One malformed report entry drops the whole report list.
            Assert.Empty(scan.QaReports);
            Assert.Equal(8, action.NEWRECORDDEFINITIONS.Single().SKINID);
            Assert.Equal(("Open", 4), (action.NEWREPORTDEFINITIONS.Single().REPORTNAME, action.NEWREPORTDEFINITIONS.Single().REPORTID));
        }

        [Fact]
        public void LegacyEntities_ParseIdAndNameForms()
        {
            // A leading separator gives id 0, a trailing one gives a null name, a string with no
            // separator is all name, and a non-numeric id throws FormatException.
            Assert.Equal((12, "Bob"), Pair(OwnerItem.Parse("12·Bob")));
            Assert.Equal((0, "Bob"), Pair(OwnerItem.Parse("·Bob")));
            Assert.Equal((12, null), Pair(OwnerItem.Parse("12·")));
            Assert.Equal((0, "Bob"), Pair(OwnerItem.Parse("Bob")));
            Assert.Throws<FormatException>(() => OwnerItem.Parse("x·Bob"));
            // ToString keeps the "·name" form for id 0 rather than writing a 0.
            Assert.Equal("·Bob", OwnerItem.Parse("·Bob").ToString());
            // Without the second argument, dependencies are not parsed and stay null.
            Assert.Null(RelationshipItem.Parse("5·Site").Dependencies);

            var item = RelationshipItem.Parse("5·Site·A:1,2·B:·C:x", true);
            Assert.Equal((5, "Site"), Pair(item));
            // "A:1,2" relates A to 1 and 2, "B:" gives the single related id 0, and "C:x" is
            // dropped.
            Assert.Equal(new[] { ("A", "1,2"), ("B", "0") }, item.Dependencies.Select(d => (d.FieldValue, string.Join(",", d.Related))));
            // Parse2 on null gives id 0 and an empty name.
            Assert.Equal((0, ""), Pair(RelationshipItem.Parse2(null)));
        }

        [Fact]
        public void SkinForCachingWithoutRelationshipListsHasNoListItems()
        {
            // A skin with no relationship lists yields empty owner and relationship item lists.
            var tuple = new RestSkinService(null).GetSkinForCaching("<Skin>" + SkinCommon(false, "MobileApp") + "</Skin>");

            Assert.Equal("Site visit", tuple.Skin.Name);
            Assert.Empty(tuple.OwnerItems);
            Assert.Empty(tuple.RelationshipItems);
        }

        [Fact]
        public void ReportSurveyRecordWithoutRelatedDocumentsIsRead()
        {
            // Mapping names the record element that holds each role, so the Question text is read
            // from <q>.
            var survey = new Survey { Type = SkinType.BasicSurvey, Mapping = new Dictionary<string, string> { { "Question", "q" }, { "Order", "o" }, { "Category", "c" }, { "Type", "t" } } };
            var xml = "<X><ThisSurveyRecord><systemid>9</systemid><SurveyAnswers><ModuleData><ParentKV>North plant·201</ParentKV></ModuleData>" +
                "<Record><systemid>5</systemid><parentid>301</parentid><addeddate>2026-01-15</addeddate><addeduser>7</addeduser><updateddate /><updateduser /><q>Exits clear?</q><o>1</o></Record></SurveyAnswers>" +
                "<SurveyRecords><KVs><FieldType>Text Box</FieldType></KVs></SurveyRecords></ThisSurveyRecord></X>";

            var record = new RestSurveyService(null).GetReportSurveyRecord(survey, xml).Single();

            // sid comes from ThisSurveyRecord's systemid, 9, not the answer record's 5.
            Assert.Equal((9, "Exits clear?"), (record.sid, record.SurveyAnswers.Answers.Single().Question.Question));
            // With no related-documents section, XMLDocModules stays null.
            Assert.Null(record.SurveyAnswers.RelatedDocuments.XMLDocModules);
        }

        [Fact]
        public void PliDataWithoutRowsReadsBackItsOwnString()
        {
            var data = new PLIData("1¬p1±North»f1:Text Box:Name::º");

            // For this string, GetString gives the input back unchanged, and parsing it again
            // yields no rows.
            Assert.Equal("1¬p1±North»f1:Text Box:Name::º", data.GetString());
            Assert.Empty(new PLIData(data.GetString()).Rows);
        }

        /// <summary>
        /// Reduces any legacy entity to (Id, Name) for tuple comparisons.
        /// </summary>
        static (int, string) Pair(ParsableLegacyEntity e) => (e.Id, e.Name);
    }
}
