// The settings page's controller: fills each field marked data-setting from the plugin's
// configuration, and saves them back into it.
define([], function () {
    'use strict';

    var pluginId = 'f4e7e8bd-9f45-4cd9-8090-2eabb0fbde32';

    return function (view, params) {
        var config = null;
        var fields = view.querySelectorAll('[data-setting]');

        view.addEventListener('viewshow', function () {
            ApiClient.getPluginConfiguration(pluginId).then(function (loaded) {
                config = loaded;
                fields.forEach(function (field) {
                    if (field.type === 'checkbox') {
                        field.checked = !!config[field.id];
                    } else {
                        field.value = config[field.id] == null ? '' : config[field.id];
                    }
                });
            });
        });

        view.querySelector('form').addEventListener('submit', function (e) {
            e.preventDefault();
            fields.forEach(function (field) {
                if (field.type === 'checkbox') {
                    config[field.id] = field.checked;
                } else if (field.type === 'number') {
                    config[field.id] = (field.step === 'any' ? parseFloat(field.value) : parseInt(field.value, 10)) || 0;
                } else {
                    config[field.id] = field.value;
                }
            });
            ApiClient.updatePluginConfiguration(pluginId, config).then(function (result) {
                Dashboard.processPluginConfigurationUpdateResult(result);
            });
            return false;
        });
    };
});
