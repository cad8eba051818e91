using System.Collections.Generic;

namespace CrewExpendable {
    // What a body carries into the next raise
    internal class BodyLook {
        public int Seed;
        public int Kind;
        public string Suit;              // Suit Tailor suit code, or null
        public string Tailor;
        public List<string> Cosmetics;   // MoreCompany cosmetic ids (null if none)
        public int Flies;
        public float[] Pose;             // Null if it hadn't been fixed

        // A copy of this look without the pose
        public BodyLook WithoutPose() {
            // This copy is shallow, so the Cosmetics list is shared with the original. Changing
            // one changes both.
            var copy = (BodyLook)MemberwiseClone();
            copy.Pose = null;
            return copy;
        }
    }
}
