/*
 * Holds ship settings: a no-damage filter with a radius that defaults to 30, and X, Y, Z offsets
 * for fire pits, masts and a torch. The Drakkar and Karve values are kept separate.
 */
namespace EnvReporter
{
    public class ShipsConfig
    {
        public bool Enabled { get; set; } = true;
        public bool NoDamageFilter { get; set; } = true;
        public float NoDamageRadius { get; set; } = 30f;

        // Fire pit
        public bool FirePit { get; set; } = true;
        /// <summary>
        /// Offsets with no initializer default to 0, so X stays 0 in this group and in the other
        /// groups.
        /// </summary>
        public float FirePitX { get; set; }
        public float FirePitY { get; set; } = 0.5f;
        public float FirePitZ { get; set; } = -2f;

        // Mast
        public float MastX { get; set; }
        public float MastY { get; set; } = 1.5f;
        public float MastZ { get; set; }

        public float DrakkarFirePitX { get; set; }
        public float DrakkarFirePitY { get; set; } = 1.9f;
        public float DrakkarFirePitZ { get; set; } = -3.5f;

        // Karve torch
        public bool KarveTorch { get; set; } = true;
        public string KarveTorchPiece { get; set; } = "piece_groundtorch_wood";
        /// <summary>
        /// The torch material counts are integers that default to one each.
        /// </summary>
        public int TorchWood { get; set; } = 1;
        public int TorchResin { get; set; } = 1;
        public float TorchX { get; set; }
        public float TorchY { get; set; } = 0.5f;
        public float TorchZ { get; set; } = -1.5f;

        // Karve mast
        public float KarveMastX { get; set; }
        public float KarveMastY { get; set; } = 1.2f;
        public float KarveMastZ { get; set; }
    }
}
