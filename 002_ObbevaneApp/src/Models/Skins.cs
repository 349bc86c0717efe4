using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Stored skin for an app; TimerMessage and HideSkin are strings here even though they are
    /// parsed as bools.
    /// </summary>
    public class Skins {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The Id.</value>
        [PrimaryKey]
        public int
        Id { get; set; }

        /// <summary>Gets or sets the AppId.</summary>
        /// <value>The AppId.</value>
        public int
        AppId { get; set; }

        /// <summary>Gets or sets the Name.</summary>
        /// <value>The Name.</value>
        public string
        Name { get; set; }

        /// <summary>Gets or sets the ModuleId.</summary>
        /// <value>The ModuleId.</value>
        public int
        ModuleId { get; set; }

        /// <summary>Gets or sets the TimerMessage.</summary>
        /// <value>The TimerMessage.</value>
        public string
        TimerMessage { get; set; }

        /// <summary>Gets or sets the HideSkin.</summary>
        /// <value>The HideSkin.</value>
        public string
        HideSkin { get; set; }

        /// <summary>Gets or sets the Type.</summary>
        /// <value>The Type.</value>
        public int
        Type { get; set; }

        /// <summary>Gets or sets the Cached.</summary>
        /// <value>The Cached.</value>
        public int
        Cached { get; set; }

        /// <summary>
        /// Button text for the mass-close skin type.
        /// </summary>
        public string
        MassCloseButtonText { get; set; }
    }
}
