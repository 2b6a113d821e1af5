using UnityEngine;

/// <summary>
/// LEGACY-ОБЁРТКА. Монеты перенесены в PlayerCoinCounter 
/// Этот класс остался как пустышка для backcompat с сценами, но не пишет
/// и не читает монеты 
/// </summary>
public class CoinCostCounter : MonoBehaviour, IService
{
    // Никакой логики — монеты живут в PlayerCoinCounter 
}
