//被引用但不含本插件使用的类型的命名空间
namespace Torvoza.Kingshop.Dal.KSCustomer { }
namespace Torvoza.Kingshop.SafeController.KingshopSql { }
