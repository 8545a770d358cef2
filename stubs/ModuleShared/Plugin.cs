// Stand-in for AMP's plug-in SDK (ModuleShared): the plug-in base class, settings bases and the attributes AMP reads.
namespace ModuleShared
{
    public abstract class AMPPlugin
    {
        public abstract void Init(out WebMethodsBase APIMethods);

        public virtual IEnumerable<SettingStore> SettingStores => [];

        public virtual bool HasFrontendContent => false;
    }

    public abstract class WebMethodsBase { }

    public abstract class SettingStore { }

    public abstract class SettingSectionStore { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTaskAttribute(string description, string category) : Attribute
    {
        public string Description { get; } = description;
        public string Category { get; } = category;
    }
}

namespace ModuleShared.Web
{
    [AttributeUsage(AttributeTargets.Method)]
    public class JSONMethodAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RequiresPermissionsAttribute(object permission) : Attribute
    {
        public object Permission { get; } = permission;
    }
}
