// Stand-in for Unity's Input System UI module: holds the UI actions (move, cancel) and their asset.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
        [SerializeField] InputActionAsset m_ActionsAsset;
        [SerializeField] InputActionReference m_MoveAction, m_CancelAction;
        public InputActionAsset actionsAsset { get => m_ActionsAsset; set => m_ActionsAsset = value; }
        public InputActionReference move { get => m_MoveAction; set => m_MoveAction = value; }
        public InputActionReference cancel { get => m_CancelAction; set => m_CancelAction = value; }
    }
}
