using TalmeVio.Model;

namespace TalmeVio.ViewModel.VueControllers
{
    /// <summary>
    /// What a Vue request for a connection works in (VueController.GetDecoratedCore): the controller's application
    /// context, whose IoC resolves the services, the workbook its connections are saved in (Model; null when the context
    /// has none) and the definition the request's id gives.
    /// </summary>
    public class VueCore
    {
        public VueCore(ApplicationContext application, Workbook model, ConnectionDefinition connectionDefinition)
        {
            Application = application;
            Model = model;
            ConnectionDefinition = connectionDefinition;
        }

        public ApplicationContext Application { get; }

        public Workbook Model { get; }

        public ConnectionDefinition ConnectionDefinition { get; }
    }

    /// <summary>
    /// The connection a request names: the id it asks for and the id under which the workbook is open.
    /// </summary>
    public class ConnectionDefinition
    {
        public string ConnectionId { get; set; }

        public string WorkbookId { get; set; }
    }
}
