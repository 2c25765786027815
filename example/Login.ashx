<%@ WebHandler Class="Example.LoginHandler" %>
