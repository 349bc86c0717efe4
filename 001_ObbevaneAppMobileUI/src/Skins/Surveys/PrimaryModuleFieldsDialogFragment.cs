using System.Collections.Generic;
using Obbevan.eApp.Entities;

namespace Obbevan.eApp.Mobile.UI.Skins.Surveys
{
    /// <summary>
    /// The survey's module fields: the values of the module record that the survey record
    /// belongs to, edited on the survey screen and saved with the record.
    /// </summary>
    public class PrimaryModuleFieldsDialogFragment : FieldsDialogFragment
    {
        private Survey _survey;

        public Survey Survey
        {
            set
            {
                _survey = value;
            }
        }

        protected override IList<FieldInfo> Fields => _survey?.ModuleFields;

        protected override int SkinId => _survey?.Id ?? 0;

        protected override string Title => GetString(Resource.String.survey_module_fields_title);
    }
}
