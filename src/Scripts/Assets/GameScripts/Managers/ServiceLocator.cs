/*
 * Registry that maps a type to one IService instance. In Awake it registers the initialServices
 * list first and then every MonoBehaviour in the scene that implements IService. Each service is
 * stored under its concrete type and under every interface it implements that extends IService.
 * The first registration for a type wins, so the order of the initialServices list decides which
 * instance is returned.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ServiceLocator : MonoBehaviour
{
    public static ServiceLocator I;
    private Dictionary<System.Type, IService> services;

    [Tooltip("List of services to be registered on start")]
    public List<MonoBehaviour> initialServices;

    private void Awake()
    {
        I = this;
        services = new Dictionary<System.Type, IService>();
        foreach (MonoBehaviour initialService in initialServices)
        {
            IService service = initialService as IService;
            if (service != null)
            {
                RegisterService(service);
            }
        }
        IEnumerable<IService> enumerable = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<IService>();
        foreach (IService service2 in enumerable)
        {
            RegisterService(service2);
        }
    }

    public void RegisterService(IService service)
    {
        RegisterServiceByType(service.GetType(), service);
        System.Type[] interfaces = service.GetType().GetInterfaces();
        foreach (System.Type type in interfaces)
        {
            if (!(type == typeof(IService)) && typeof(IService).IsAssignableFrom(type))
            {
                RegisterServiceByType(type, service);
            }
        }
    }

    private void RegisterServiceByType(System.Type type, IService service)
    {
        if (type == null || service == null)
        {
            return;
        }
        // Services in initialServices are found again by the scene search, and this early return
        // keeps Dictionary.Add from throwing on that duplicate key.
        if (services.ContainsKey(type))
        {
            return;
        }
        services.Add(type, service);
    }

    /// <summary>
    /// Looks up the exact type T only; a base class of a registered service is not a key, and an
    /// unregistered type gives null.
    /// </summary>
    public T GetService<T>() where T : class, IService
    {
        System.Type typeFromHandle = typeof(T);
        if (services.ContainsKey(typeFromHandle))
        {
            return services[typeFromHandle] as T;
        }
        return null;
    }
}
