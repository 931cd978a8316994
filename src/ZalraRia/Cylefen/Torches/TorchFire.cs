namespace ZalraRia.Cylefen.Torches
{
    public enum CarriedHand
    {
        None,
        Left,
        Right
    }

    /// <summary>
    ///     Whether a placed or held torch counts as a fire. The engine-side checks come in as plain
    ///     booleans, so this stays pure.
    /// </summary>
    public static class TorchFire
    {
        public const float AreaRadius = 6f;

        // The radius of a held torch's warmth.
        public const float CarriedAreaRadius = 2f;

        // The right hand wins when both hands hold a torch.
        public static CarriedHand HandFor(bool rightHoldsTorch, bool leftHoldsTorch)
            => rightHoldsTorch ? CarriedHand.Right
               : leftHoldsTorch ? CarriedHand.Left
               : CarriedHand.None;

        /// <summary>
        /// All three must hold: a listed piece that is not burning is no fire.
        /// </summary>
        public static bool PieceIsFire(bool moduleActive, bool listed, bool burning)
            => moduleActive && listed && burning;

        // A spent torch warms no one, even one left in a hand.
        public static bool HeldWarms(bool moduleActive, bool heldTorchWarms, bool torchEquipped, float durability)
            => moduleActive && heldTorchWarms && torchEquipped && durability > 0f;
    }

}
