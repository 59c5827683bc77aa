using UnityEngine;

namespace ValheimMMO.Items
{
    // Raiz inativa e persistente que guarda os prefabs clonados em tempo de execucao
    // (cajados, Mapa do Explorador).
    internal static class PrefabHolder
    {
        private static GameObject _root;

        public static Transform Root
        {
            get
            {
                // Recreated if destroyed; DontDestroyOnLoad keeps clones alive across scene loads.
                if (_root == null)
                {
                    _root = new GameObject("ValheimMMO_Prefabs");
                    _root.SetActive(false); // clones sob uma raiz inativa nao rodam OnEnable
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
                return _root.transform;
            }
        }
    }
}
