/// <summary>
/// Effects that VFXSpawner maps to prefabs. None: no effect.
/// </summary>
public enum VFXType
{
    None,
    ChainLightningHit,
    Resurrection,
    AlienMushrooms,
    Mechanims,
    Bomb,
    HeroLanding,
    HelmaTornadoVFX,
    HelmaAbilityVFX
}
