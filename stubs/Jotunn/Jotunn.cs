/*
 * Stand-in for the Jötunn library: LocationConfig, CustomLocation (a zone location and Location
 * component built from a container), ZoneManager (location containers kept inactive, custom locations
 * registered with the zone system now and on every later start) and PrefabManager (prefab lookup).
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class LocationConfig
    {
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Everything;
        public float ExteriorRadius { get; set; } = 10f;
        public bool ClearArea { get; set; } = true;
        public int Quantity { get; set; } = 1;
        public bool Unique { get; set; }
        public float MinAltitude { get; set; }
        public float MinTerrainDelta { get; set; }
        public float MaxTerrainDelta { get; set; } = 10f;
    }
}

namespace Jotunn.Entities
{
    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public Location Location { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }
        public string Name => ZoneLocation.m_prefabName;

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig config)
        {
            Prefab = exteriorPrefab;
            Location = exteriorPrefab.GetComponent<Location>() ?? exteriorPrefab.AddComponent<Location>();
            Location.m_exteriorRadius = config.ExteriorRadius;
            Location.m_clearArea = config.ClearArea;
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_prefabName = exteriorPrefab.name, m_prefab = new SoftReference<GameObject>(exteriorPrefab),
                m_quantity = config.Quantity, m_unique = config.Unique, m_exteriorRadius = config.ExteriorRadius,
                m_minAltitude = config.MinAltitude, m_minTerrainDelta = config.MinTerrainDelta,
                m_maxTerrainDelta = config.MaxTerrainDelta, m_clearArea = config.ClearArea, m_biomeArea = config.BiomeArea
            };
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();
        private readonly List<CustomLocation> m_locations = new List<CustomLocation>();
        private GameObject m_containers;

        private ZoneManager()
        {
            ZoneSystem.Started += system => system.m_locations.AddRange(m_locations.Select(location => location.ZoneLocation));
        }

        private Transform Containers
        {
            get
            {
                if (!m_containers)
                {
                    m_containers = new GameObject("_LocationContainers");
                    m_containers.SetActive(false);
                    Object.DontDestroyOnLoad(m_containers);
                }
                return m_containers.transform;
            }
        }

        /// <summary>A copy of the prefab, active itself but kept under an inactive root.</summary>
        public GameObject CreateLocationContainer(GameObject prefab)
        {
            GameObject container = Object.Instantiate(prefab, Containers, false);
            container.name = prefab.name;
            container.SetActive(true);
            return container;
        }

        public GameObject CreateLocationContainer(string name)
        {
            GameObject container = new GameObject(name);
            container.transform.SetParent(Containers, false);
            return container;
        }

        /// <summary>False when a location of that name is already added.</summary>
        public bool AddCustomLocation(CustomLocation location)
        {
            if (m_locations.Any(existing => existing.Name == location.Name)) return false;
            m_locations.Add(location);
            ZoneSystem.instance?.m_locations.Add(location.ZoneLocation);
            return true;
        }
    }

    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public GameObject GetPrefab(string name) => ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);
    }
}
