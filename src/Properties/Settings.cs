namespace Brarovo.Front.Api.TallaRel.Properties
{
    internal sealed partial class Settings
    {
        /// <summary>
        /// Saves come from several threads (set_config, the config fetch, the hold_booking waiter); the settings
        /// file can't be written twice at once, so they take turns.
        /// </summary>
        public override void Save()
        {
            lock (defaultInstance)
            {
                base.Save();
            }
        }
    }
}
