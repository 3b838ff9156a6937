using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The surroundings of the model: the warehouse (the room every model starts in, the standard
    /// one or a custom one, see CustomWarehouse) or the outside (the sky, see SkyboxPicker). The
    /// program starts in the warehouse.
    /// </summary>
    public class TableauChanger : MonoBehaviour
    {
        public enum Tableau { Warehouse, Outside }

        /// <summary>The warehouse objects, shown only in the warehouse tableau.</summary>
        public GameObject warehouse;
        /// <summary>The standard warehouse, a child of 'warehouse', replaced by a custom one.</summary>
        public GameObject standardWarehouse;
        /// <summary>The material whose colour copies paint a custom warehouse.</summary>
        public Material customWarehouseMaterial;

        internal static TableauChanger instance;

        public static Tableau currentTableau { get; private set; } = Tableau.Warehouse;

        void Awake()
        {
            instance = this;
            warehouse.SetActive(currentTableau == Tableau.Warehouse);
        }

        public static void UpdateTableau(Tableau tableau)
        {
            currentTableau = tableau;
            if (instance != null)
                instance.warehouse.SetActive(tableau == Tableau.Warehouse);
            Model.SetShadowProjectionMode();
        }
    }
}
