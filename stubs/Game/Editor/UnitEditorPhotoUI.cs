// Stand-in for TABS' unit-editor photo booth (UnitEditorManager.photoUI): TakePhoto makes the unit's
// icon. With nothing rendered, the "photo" is a front view drawn from the renderers around the spawn
// point: each renderer is a dot of its first material's colour.
using UnityEngine;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorPhotoUI : MonoBehaviour
    {
        private const int Size = 64;
        private const float MetersAcross = 4f;

        [SerializeField] private Transform photoSpot;

        internal void Setup(Transform photoSpot)
        {
            this.photoSpot = photoSpot;
        }

        public Texture2D TakePhoto()
        {
            Texture2D photo = new Texture2D(Size, Size);
            Color background = new Color(0.2f, 0.22f, 0.25f, 1f);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    photo.SetPixel(x, y, background);
                }
            }
            foreach (Renderer r in FindObjectsOfType<Renderer>())
            {
                Vector3 local = photoSpot.InverseTransformPoint(r.transform.position) - Vector3.up * (MetersAcross * 0.5f);
                int px = Mathf.RoundToInt((local.x / MetersAcross + 0.5f) * (Size - 1));
                int py = Mathf.RoundToInt((local.y / MetersAcross + 0.5f) * (Size - 1));
                Material[] mats = r.sharedMaterials;
                if (px < 1 || py < 1 || px > Size - 2 || py > Size - 2 || Mathf.Abs(local.z) > MetersAcross || mats.Length == 0 || mats[0] == null)
                {
                    continue;
                }
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        photo.SetPixel(px + dx, py + dy, mats[0].color);
                    }
                }
            }
            photo.Apply();
            return photo;
        }
    }
}
