/*
 * Holds one equipment setting, InstantEquipWhileMoving, which defaults to enabled.
 */
namespace EnvReporter
{
    public class EquipmentConfig
    {
        public bool InstantEquipWhileMoving { get; set; } = true;
    }
}
