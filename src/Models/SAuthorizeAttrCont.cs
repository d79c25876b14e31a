/*
 * Keeps the smart, controller and action SAuthorizeAttribute instances together in one object.
 */
namespace SmartLibrary.NetCore.Models;

public class SAuthorizeAttrCont
{
    public SAuthorizeAttribute SmartAttr { get; set; }
    public SAuthorizeAttribute ControllerAttr { get; set; }
    public SAuthorizeAttribute ActionAttr { get; set; }
}
