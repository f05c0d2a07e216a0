// Stand-in for the Unity engine's UnityEngine assembly, which no package registry serves.
// It holds only the members that the client library calls, so the library builds and runs
// outside Unity: MonoBehaviour, GameObject.AddComponent, Camera.main and Texture2D.

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public GameObject gameObject { get; internal set; }
    }

    public class GameObject
    {
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            return new T { gameObject = this };
        }
    }

    public class Camera : MonoBehaviour
    {
        private static Camera mainCamera;

        public static Camera main
        {
            get { return mainCamera ?? (mainCamera = new Camera { gameObject = new GameObject() }); }
        }
    }

    public class Texture2D
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }

        public int height { get; private set; }

        /// <summary>
        /// Takes the size from a PNG's IHDR chunk or a JPEG's start-of-frame segment; other bytes
        /// leave the texture as it is and return false.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            {
                width = BigEndian(data, 16, 4);
                height = BigEndian(data, 20, 4);
                return true;
            }
            for (int i = 2; data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8 && i + 9 < data.Length; i += 2 + BigEndian(data, i + 2, 2))
            {
                byte marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = BigEndian(data, i + 5, 2);
                    width = BigEndian(data, i + 7, 2);
                    return true;
                }
            }
            return false;
        }

        private static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 8) | data[offset + i];
            return value;
        }
    }
}
