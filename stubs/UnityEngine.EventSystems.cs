// Stand-in for Unity's UnityEngine.EventSystems: the EventSystem with its selection, and the part of
// the standalone input module that turns keys into submit and move events.
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped, whereas Unity's BaseEventData keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public interface ISubmitHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            // Only the field changes; Unity also sends deselect and select events to the old and
            // new objects.
            currentSelectedGameObject = selected;
        }

        private void Awake()
        {
            current = this;
        }

        private void Update()
        {
            GameObject selected = currentSelectedGameObject;
            if (selected == null || !selected.activeInHierarchy) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
            {
                foreach (ISubmitHandler handler in selected.GetComponents<ISubmitHandler>()) handler.OnSubmit(new BaseEventData(this));
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow)) Move(selected, new Vector3(0f, 1f, 0f));
            else if (Input.GetKeyDown(KeyCode.DownArrow)) Move(selected, new Vector3(0f, -1f, 0f));
            else if (Input.GetKeyDown(KeyCode.LeftArrow)) Move(selected, new Vector3(-1f, 0f, 0f));
            else if (Input.GetKeyDown(KeyCode.RightArrow)) Move(selected, new Vector3(1f, 0f, 0f));
        }

        /// <summary>Selects the usable Selectable that lies most nearly in the direction and closest, as Unity's automatic navigation does.</summary>
        private void Move(GameObject selected, Vector3 direction)
        {
            // Distance runs from centre to centre; Unity measures from the selected rectangle's
            // edge facing the direction.
            Vector3 from = selected.transform.position;
            Selectable best = null;
            float bestScore = 0f;
            foreach (Selectable candidate in FindObjectsOfType<Selectable>())
            {
                if (candidate.gameObject == selected || !candidate.IsActive() || !candidate.IsInteractable()) continue;
                Vector3 delta = candidate.transform.position - from;
                float along = delta.x * direction.x + delta.y * direction.y;
                if (along <= 0f) continue;
                float score = along / (delta.x * delta.x + delta.y * delta.y);
                if (score > bestScore)
                {
                    best = candidate;
                    bestScore = score;
                }
            }
            if (best != null) SetSelectedGameObject(best.gameObject);
        }
    }
}
