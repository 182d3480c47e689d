namespace ZenraVel {
    
    
    public partial class SendEmail {
    }
}
