namespace ZALVIFEN
{
    // Holds a levitation field before the wand while channeled: what is in it when it opens floats.
    public class LevitationSpell : SpawnableObjectSpell<ChanneledLevitator>
    {
        /// <summary>
        /// False: the field is held open while channeled rather than cast once.
        /// </summary>
        public override bool IsInstantCast => false;
    }
}
