namespace PeakSkin
{
    /// <summary>
    /// The game's bones and the model's canonical bones (HumanRig) they drive.
    /// </summary>
    internal static class BonePairs
    {
        /// <summary>
        /// n×2: column 0 the game bone, column 1 ours. A bone aims at its first bound child in
        /// this order, so the torso comes before the legs (children of Hip) and the head before
        /// the shoulders (children of AimJoint). AvatarManager logs rows 2, 6 and 8 (AimJoint,
        /// Arm_L, Elbow_L: the bones VrmAvatar.RotLine prints). The model's neck has no partner
        /// and follows its chest.
        /// </summary>
        public static readonly string[,] Pairs =
        {
            { "Hip", "hips" },
            { "Torso", "spine" },
            { "AimJoint", "chest" },
            { "Head", "head" },
            { "S_Shoulder_L", "shoulder.L" }, { "S_Shoulder_R", "shoulder.R" },
            { "Arm_L", "upper_arm.L" }, { "Arm_R", "upper_arm.R" },
            { "Elbow_L", "lower_arm.L" }, { "Elbow_R", "lower_arm.R" },
            { "Hand_L", "hand.L" }, { "Hand_R", "hand.R" },
            { "Leg_L", "upper_leg.L" }, { "Leg_R", "upper_leg.R" },
            { "Knee_L", "lower_leg.L" }, { "Knee_R", "lower_leg.R" },
            { "Foot_L", "foot.L" }, { "Foot_R", "foot.R" },
            { "S_Toe_1_L", "toes.L" }, { "S_Toe_1_R", "toes.R" },
        };
    }
}
