using System.Collections;
using System.Collections.Generic;
using System.Linq;

public static class Extensions
{
    public static T RandomElement<T>(this IEnumerable<T> enumerable)  
    {  
        // The sequence is enumerated twice, once by Count and once by ElementAt. An empty one
        // gives default(T).
        var count = enumerable.Count();
        if (count == 0)
        {
            return default(T);
        }
       
        var index = UnityEngine.Random.Range(0, count);
        return enumerable.ElementAt(index);  
    }

	public static IEnumerable<T> RandomElements<T>(this IEnumerable<T> enumerable, int count)
	{
		// Probability of an element being chosen = 
		//			(number of elements left to be chosen)/(total number of elements left)
		int length = enumerable.Count();

		foreach (T item in enumerable)
		{
			if (count == 0)
				break;

			// Each item is chosen with chance count/length. This yields min(count, total) items in
			// their original order, and enumerates the source twice.
			if (count >= UnityEngine.Random.value * length)
			{
				count--;
				yield return item;
			}
			length--;
		}
	}
}
