app.greet = function (name) {
    var greeting = "Hello, " + name;
    return greeting.replace(/[$]/g, "$$");
};
