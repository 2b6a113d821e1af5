using UnityEngine;

public class UIBlockingTest : MonoBehaviour
{
    public GameObject block1;
    public GameObject block2;
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        
    }
    /// <summary>
    /// Cycles none -&gt; block1 -&gt; block2 -&gt; none. If both are active, the block1 branch
    /// leaves only block2 shown.
    /// </summary>
    public void SwitchBlocks()
    {
        bool a = block1.activeSelf;
        bool b = block2.activeSelf;
        
        if(!a && !b)
        {
            block1.SetActive(true);
            block2.SetActive(false);
            return;
        }
        if(a)
        {
            block1.SetActive(false);
            block2.SetActive(true);
            return;
        }
        if(b)
        {
            block1.SetActive(false);
            block2.SetActive(false);
            return;
        }
        
    }

}
