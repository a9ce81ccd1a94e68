/*
 * Carries a UAC mode label together with the numeric EnableLUA, ConsentPromptBehaviorAdmin,
 * ConsentPromptBehaviorUser and PromptOnSecureDesktop values and a restart flag. The constructor
 * copies them without validation.
 */
namespace QuaroMex.Entities
{
    public class UACSettingsPayload
    {
        public string UACMode { get; set; }
        public int EnableLUA { get; set; }
        public int ConsentPromptBehaviorAdmin { get; set; }
        public int ConsentPromptBehaviorUser { get; set; }
        public int PromptOnSecureDesktop { get; set; }
        /// <summary>
        /// Unlike its neighbours, this property is lower camel case, and a serializer that uses
        /// member names keeps that spelling.
        /// </summary>
        public bool needsRestart { get; set; }

        public UACSettingsPayload(string UACMode, int EnableLUA, int ConsentPromptBehaviorAdmin, int ConsentPromptBehaviorUser, int PromptOnSecureDesktop, bool needsRestart)
        {
            this.UACMode = UACMode;
            this.EnableLUA = EnableLUA;
            this.ConsentPromptBehaviorAdmin = ConsentPromptBehaviorAdmin;
            this.ConsentPromptBehaviorUser = ConsentPromptBehaviorUser;
            this.PromptOnSecureDesktop = PromptOnSecureDesktop;
            this.needsRestart = needsRestart;
        }
    }
}
