/*
 * Asset settings for demo mode: a flag that turns it on and the number of boss kills the demo
 * targets.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "DemoConfig", menuName = "Config/DemoConfig")]
public class DemoConfig : ScriptableObject
{
    [Tooltip("Включить демо-режим: метапрогрессия заблокирована, открыт только стартовый контент.")]
    public bool isDemoMode;

    [Tooltip("Целевое количество боссов, которых нужно убить в демо-сессии.")]
    public int bossKillGoal = 3;
}
