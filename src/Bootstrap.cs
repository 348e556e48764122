using UnityEngine;
using Unity.Entities;
using Landfall.TABS.GameState;

namespace SmarterAI
{
    // Keeps the ECS system alive across scene loads. Its Update() runs outside
    // the systems' UpdateGroup (it's a MonoBehaviour), so it is safe for us to
    // add a new manager here.
    public class Bootstrap : MonoBehaviour
    {
        static Bootstrap _instance;
        SmartTargetingSystem _system;

        public static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("SmarterAI_Bootstrap");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<Bootstrap>();
        }

        void Update()
        {
            if (_system == null && World.Active != null)
                _system = World.Active.GetOrCreateManager<SmartTargetingSystem>();
        }
        public static bool InBattle()
        {
            var gsm = ServiceLocator.GetService<GameStateManager>();
            return gsm != null && gsm.GameState == GameState.Battle;
        }
    }
}
